using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// The Knarr's half of the sell commands and the shop: the RPCs and the
    /// prices kept on the ship.
    ///
    /// One Knarr is one ZDO, and a ZDO is owned by one machine at a time, so
    /// only the owner may change what the ship holds. A client that asks is
    /// answered on that client alone, and applies only when the owner
    /// confirms.
    ///
    /// Each answer travels back as one package rather than one RPC per
    /// field.
    /// </summary>
    public class NjordKnarrNet : MonoBehaviour
    {
        private ZNetView _nview;
        private Ship _ship;
        private Container _container;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ship = GetComponent<Ship>();
            _container = GetComponentInChildren<Container>();

            if (_nview == null || _nview.GetZDO() == null) return;

            _nview.Register<Vector3>("Njord_KnarrSell", RPC_Sell);
            _nview.Register<int, int, string>("Njord_KnarrSold", RPC_Sold);
            _nview.Register<long, string>("Njord_ShopSet", RPC_ShopSet);
            _nview.Register<ZPackage>("Njord_ShopDeal", RPC_ShopDeal);
            _nview.Register<ZPackage>("Njord_ShopDealt", RPC_ShopDealt);
            _nview.Register<long, string>("Njord_ShopAck", RPC_ShopAck);
            _nview.Register<long>("Njord_ShopClaim", RPC_ShopClaim);
        }

        public static NjordKnarrNet Of(Ship ship) =>
            ship != null ? ship.GetComponent<NjordKnarrNet>() : null;

        /// <summary>Ask the Knarr to sell what it holds toward that trader.</summary>
        public void RequestSell(Vector3 traderAt) =>
            _nview.InvokeRPC("Njord_KnarrSell", traderAt);

        private void RPC_Sell(long sender, Vector3 traderAt)
        {
            if (!_nview.IsOwner()) return;

            bool did = NjordTrade.SellFromHold(
                _ship, traderAt, out int sold, out int total, out string why);

            if (did)
                NjordDebug.Log(
                    $"[Trade] Sold {sold} crate(s) of trade goods from the Knarr's hold for {total} coins (trader at {traderAt}).");

            _nview.InvokeRPC(sender, "Njord_KnarrSold", did ? sold : 0, did ? total : 0, did ? "" : why);
        }

        private void RPC_Sold(long sender, int sold, int coins, string why)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (sold > 0)
                player.Message(MessageHud.MessageType.Center,
                    NjordText.Count("njord_trade_sold", sold, coins), 0, null);
            else
                player.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(why) ? NjordText.L("njord_trade_nothing_sold") : NjordText.FromWire(why),
                    0, null);

            NjordKnarrClient.LastSale = (sold, coins, why);
        }

        // ----------- the shop, on the ship -----------

        /// <summary>Ask the shop to take these prices. It only listens to the builder.</summary>
        public void RequestSetPrices(long playerId, NjordKnarrShop.PriceList list) =>
            _nview.InvokeRPC("Njord_ShopSet", playerId, NjordKnarrShop.Encode(list));

        private void RPC_ShopSet(long sender, long playerId, string prices)
        {
            if (!_nview.IsOwner()) return;
            if (NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender) return; // the sender's own player only
            if (!NjordKnarrShop.IsBuilder(_ship, playerId)) return; // only who used the hammer
            _nview.GetZDO().Set("njord_shop", NjordKnarrShop.Encode(NjordKnarrShop.Decode(prices)));
        }

        /// <summary>Ask the shop to settle a deal. Nothing is taken until the answer is back.</summary>
        public void RequestDeal(NjordKnarrShop.Deal d)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(d.Nonce);
            pkg.Write(d.Buyer);
            pkg.Write(d.Prefab ?? "");
            pkg.Write(d.Quality);
            pkg.Write(d.Count);
            pkg.Write(d.UnitPriceSeen);
            pkg.Write(d.CoinsHave);
            _nview.InvokeRPC("Njord_ShopDeal", pkg);
        }

        private void RPC_ShopDeal(long sender, ZPackage pkg)
        {
            if (!_nview.IsOwner()) return; // the owner's ZDO is the till; others are not selling

            NjordKnarrShop.Deal d = null;
            try
            {
                if (pkg.ReadInt() == 1)
                    d = new NjordKnarrShop.Deal
                    {
                        Nonce = pkg.ReadLong(),
                        Buyer = pkg.ReadLong(),
                        Prefab = pkg.ReadString(),
                        Quality = pkg.ReadInt(),
                        Count = pkg.ReadInt(),
                        UnitPriceSeen = pkg.ReadInt(),
                        CoinsHave = pkg.ReadInt(),
                    };
            }
            catch
            {
                d = null;
            }
            if (d != null && NjordAuthorityEngine.ResolveControllerPeer(d.Buyer) != sender) d = null; // a deal for the sender's own player only

            var ans = NjordKnarrShop.Settle(_ship, _container, d);

            if (ans.Ok)
                NjordDebug.Log($"[Shop] Settled {d.Count} x {d.Prefab} q{d.Quality} at {ans.UnitPrice} for buyer {d.Buyer}: delivery {ans.Delivery.Id}.");

            _nview.InvokeRPC(sender, "Njord_ShopDealt", PackAnswer(d != null ? d.Nonce : 0, ans));
        }

        /// <summary>
        /// One answer, one byte array. Crates and coins do not travel as two
        /// RPCs because either one could arrive without the other, and then a
        /// purchase paid for and never sent.
        /// </summary>
        private static ZPackage PackAnswer(long nonce, NjordKnarrShop.Answer a)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(nonce);
            pkg.Write(a.Ok);
            pkg.Write(a.Reason ?? "");
            pkg.Write(a.UnitPrice);
            pkg.Write(a.Delivery?.Id ?? "");
            pkg.Write(a.Delivery?.Coins ?? 0);
            pkg.Write(a.Delivery?.Package ?? new byte[0]);
            return pkg;
        }

        private void RPC_ShopDealt(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg.ReadInt() != 1) return;

                long nonce = pkg.ReadLong();
                var ans = new NjordKnarrShop.Answer
                {
                    Ok = pkg.ReadBool(),
                    Reason = pkg.ReadString(),
                    UnitPrice = pkg.ReadInt(),
                };
                string owedId = pkg.ReadString();
                int owedCoins = pkg.ReadInt();
                byte[] bundle = pkg.ReadByteArray();

                if (ans.Ok)
                    ans.Delivery = new NjordKnarrShop.OwedRow
                    {
                        Id = owedId,
                        Buyer = NjordKnarrClient.LocalId,
                        Coins = owedCoins,
                        Package = bundle,
                    };

                NjordKnarrClient.OnAnswer(this, nonce, ans);
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Shop] Could not read the shop's answer: {e.Message}");
            }
        }

        /// <summary>The buyer took the delivery, so the Knarr may drop its copy.</summary>
        public void Ack(string id) =>
            _nview.InvokeRPC("Njord_ShopAck", NjordKnarrClient.LocalId, id);

        private void RPC_ShopAck(long sender, long playerId, string id)
        {
            if (_nview.IsOwner() && NjordAuthorityEngine.ResolveControllerPeer(playerId) == sender) NjordKnarrShop.Ack(_ship, playerId, id);
        }

        /// <summary>
        /// The buyer is in range, so for each delivery the Knarr is still
        /// keeping for them it sends that row to them alone. The buyer
        /// checks they can take the coins and fit the goods before the row
        /// moves; until then the row stays where it is.
        /// </summary>
        public void Claim() =>
            _nview.InvokeRPC("Njord_ShopClaim", NjordKnarrClient.LocalId);

        private readonly Dictionary<long, float> _lastClaim = new Dictionary<long, float>();

        private void RPC_ShopClaim(long sender, long playerId)
        {
            if (!_nview.IsOwner()) return;
            if (NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender) return; // the sender's own deliveries only
            if (_lastClaim.TryGetValue(playerId, out float last) && Time.time - last < 3f) return; // one walk past the chest is enough
            _lastClaim[playerId] = Time.time;

            foreach (var row in NjordKnarrShop.OwedTo(_ship, playerId))
                _nview.InvokeRPC(sender, "Njord_ShopDealt",
                    PackAnswer(0, new NjordKnarrShop.Answer { Ok = true, Delivery = row }));
        }

        public Ship Ship => _ship;
    }

    /// <summary>
    /// The buyer's half of the shop, and the buyer's record of the deliveries
    /// it has already taken.
    /// </summary>
    public static class NjordKnarrClient
    {
        public static long LocalId => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

        public static long NewNonce()
        {
            var b = new byte[8];
            lock (Rng) Rng.NextBytes(b);
            long n = BitConverter.ToInt64(b, 0);
            return n != 0 ? n : 1;
        }
        private static readonly System.Random Rng = new System.Random();

        // Debug.
        public static (long Nonce, NjordKnarrShop.Answer Answer) LastAnswer;
        public static (int Sold, int Coins, string Why) LastSale;
        public static string LastApplied;

        /// <summary>
        /// What the shop told us. A delivery already taken is only
        /// acknowledged again; a new one is taken into the bag if it fits,
        /// and otherwise stays with the Knarr until the next claim.
        /// </summary>
        public static void OnAnswer(NjordKnarrNet net, long nonce, NjordKnarrShop.Answer a)
        {
            LastAnswer = (nonce, a);
            if (!a.Ok || a.Delivery == null || string.IsNullOrEmpty(a.Delivery.Id)) return;

            if (Inbox.Contains(a.Delivery.Id))
            {
                net.Ack(a.Delivery.Id);
                return;
            }

            if (Apply(a.Delivery, out string why))
            {
                Inbox.Add(a.Delivery.Id);
                LastApplied = a.Delivery.Id;
                net.Ack(a.Delivery.Id);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    NjordText.L("njord_shop_bought_for", a.Delivery.Coins), 0, null);
                return;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                NjordText.L("njord_shop_waiting", why), 0, null);
        }

        /// <summary>
        /// The deliveries already taken, remembered across reloads so a
        /// delivery sent again is acknowledged instead of taken twice.
        ///
        /// Bounded, so the file does not grow forever.
        /// </summary>
        public static class Inbox
        {
            private const int Cap = 500;
            private static List<string> _ids;

            private static string FilePath =>
                System.IO.Path.Combine(Paths.ConfigPath, "weldevex.njord.shop-inbox.txt");

            private static List<string> Ids
            {
                get
                {
                    if (_ids != null) return _ids;
                    _ids = new List<string>();
                    try
                    {
                        if (System.IO.File.Exists(FilePath))
                            _ids.AddRange(System.IO.File.ReadAllLines(FilePath)
                                .Where(l => l.Length > 0));
                    }
                    catch (Exception e)
                    {
                        NjordDebug.Warn($"[Shop] Could not read the inbox: {e.Message}");
                    }
                    return _ids;
                }
            }

            public static bool Contains(string id) => Ids.Contains(id);

            public static void Add(string id)
            {
                Ids.Add(id);
                if (Ids.Count > Cap) Ids.RemoveRange(0, Ids.Count - Cap);
                try
                {
                    string tmp = FilePath + ".tmp";
                    System.IO.File.WriteAllLines(tmp, Ids);
                    if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                    System.IO.File.Move(tmp, FilePath);
                }
                catch (Exception e)
                {
                    NjordDebug.Warn($"[Shop] Could not save the inbox: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Check a delivery against a scratch copy of the inventory, so a
        /// purchase that would not fit is refused as a whole and the coins
        /// and the goods both stay where they were.
        /// </summary>
        public static string CanApply(NjordKnarrShop.OwedRow row, List<ItemDrop.ItemData> goods)
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null) return NjordText.L("njord_shop_not_in_world");

            if (inv.CountItems("$item_coins", -1, true) < row.Coins)
                return NjordText.L("njord_shop_need_coins", row.Coins);

            var scratch = new Inventory("njord_trial", null, inv.GetWidth(), inv.GetHeight());
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                scratch.AddItem(it.Clone(), it.m_gridPos);

            scratch.RemoveItem("$item_coins", row.Coins, -1, true);
            foreach (ItemDrop.ItemData it in goods)
                if (!scratch.AddItem(it.Clone()))
                    return NjordText.L("njord_shop_pack_full");

            return null;
        }

        public static bool Apply(NjordKnarrShop.OwedRow row, out string why)
        {
            List<ItemDrop.ItemData> goods = NjordKnarrShop.Unpack(row.Package);
            why = CanApply(row, goods);
            if (why != null) return false;

            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.RemoveItem("$item_coins", row.Coins, -1, true);

            // Clone the goods in; if one still does not fit, take back what
            // was placed and return the coins.
            var placed = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in goods)
            {
                var copy = it.Clone();
                if (!inv.AddItem(copy))
                {
                    foreach (var p in placed) inv.RemoveItem(p);
                    GameObject coinPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
                    if (coinPrefab != null) inv.AddItem(coinPrefab, row.Coins);
                    why = NjordText.L("njord_shop_pack_full");
                    return false;
                }
                placed.Add(copy);
            }
            return true;
        }
    }
}
