/*
 * Wires a ship's network view to two exchanges: selling trade crates to a trader, and buying goods
 * from the ship's shop. Any client can send a request. The handlers that change state act only on
 * the machine that owns the ZDO, and they check that the claimed player id is the one controlled
 * by the sending peer. They then call NjordKnarrTrade or NjordKnarrShop and send the answer back
 * to the sender alone. On the buyer's machine, NjordKnarrClient records each answer by nonce and
 * applies a delivery to the local pack at most once, using an on-disk inbox. It then acknowledges
 * the delivery so the owner can drop the owed row. A delivery that could not be applied stays owed
 * and comes back through Claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>Network side of the Knarr's cargo sale and shop.</summary>
    public class NjordKnarrNet : MonoBehaviour
    {
        /// <summary>
        /// Resolved once in Awake; every request and every ownership check goes through this view.
        /// </summary>
        private ZNetView _nview;
        private Ship _ship;
        /// <summary>
        /// The hold the shop settles against. It is found among the children, so it is null on a
        /// ship without one, and Settle then answers malformed.
        /// </summary>
        private Container _container;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ship = GetComponent<Ship>();
            _container = GetComponentInChildren<Container>();
            // With no view or no ZDO, no handlers are registered on this object.
            if (_nview == null || _nview.GetZDO() == null) return;

            // Names and parameter types must match the InvokeRPC calls below exactly, or the call
            // will not reach its handler.
            _nview.Register<Vector3>("Njord_KnarrSell", RPC_Sell);

            // Njord_KnarrSold and Njord_ShopDealt are answers, handled on the requesting client;
            // the other names are requests, handled by the ZDO owner.
            _nview.Register<int, int, string>("Njord_KnarrSold", RPC_Sold);
            _nview.Register<long, string>("Njord_ShopSet", RPC_ShopSet);
            _nview.Register<ZPackage>("Njord_ShopDeal", RPC_ShopDeal);
            _nview.Register<ZPackage>("Njord_ShopDealt", RPC_ShopDealt);
            _nview.Register<long, string>("Njord_ShopAck", RPC_ShopAck);
            _nview.Register<long>("Njord_ShopClaim", RPC_ShopClaim);
        }

        /// <summary>
        /// Returns null for a null ship or for a ship without this component.
        /// </summary>
        public static NjordKnarrNet Of(Ship ship) =>
            ship != null ? ship.GetComponent<NjordKnarrNet>() : null;

        // ---- trader sale ----------------------------------------------------

        /// <summary>The client's end of a trader sale.</summary>
        public void RequestSell(Vector3 traderAt)
        {
            _nview.InvokeRPC("Njord_KnarrSell", traderAt);
        }

        private void RPC_Sell(long sender, Vector3 traderAt)
        {
            // Only the ZDO owner touches the hold, so a single machine decides each sale.
            if (!_nview.IsOwner()) return;

            bool ok = NjordTrade.SellFromHold(_ship, traderAt, out int sold, out int coins, out string why);
            if (ok)
                NjordDebug.Log($"[Trade] Sold {sold} crate(s) of trade goods from the Knarr's hold for {coins} coins " +
                               $"(trader at {traderAt}).");

            // The reply goes to the sender alone: a success carries an empty reason, and a failure
            // carries zero counts plus the reason.
            _nview.InvokeRPC(sender, "Njord_KnarrSold", ok ? sold : 0, ok ? coins : 0, ok ? "" : why);
        }

        // ---- the shop (see NjordKnarrShop) ----------------------------------

        /// <summary>The buyer's end of a purchase; nothing is final until the
        /// shop's answer lands.</summary>
        public void RequestDeal(NjordKnarrShop.Deal d)
        {
            ZPackage p = new ZPackage();
            // Format tag 1, then the fields in exactly the order RPC_ShopDeal reads them.
            p.Write(1);
            p.Write(d.Nonce);
            p.Write(d.Buyer);
            // A null prefab is sent as empty text, which Settle refuses as malformed.
            p.Write(d.Prefab ?? "");
            p.Write(d.Quality);
            p.Write(d.Count);
            // The price the buyer saw, so the owner can refuse if the price has moved since.
            p.Write(d.UnitPriceSeen);
            p.Write(d.CoinsHave);
            _nview.InvokeRPC("Njord_ShopDeal", p);
        }

        private void RPC_ShopDeal(long sender, ZPackage pkg)
        {
            // Settlement runs only where the ZDO is owned, so two machines never sell the same
            // goods.
            if (!_nview.IsOwner()) return;

            NjordKnarrShop.Deal d = null;
            try
            {
                // Any other format tag leaves d null. A short package throws and is also turned
                // into null, so either case is answered as malformed.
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
            catch { d = null; }
            // The buyer id in the package must be the player controlled by the sending peer;
            // otherwise the deal is dropped to null and refused.
            if (d != null && NjordAuthorityEngine.ResolveControllerPeer(d.Buyer) != sender) d = null;

            // Settle accepts a null deal and refuses it without changing anything.
            NjordKnarrShop.Answer a = NjordKnarrShop.Settle(_ship, _container, d);
            // d is non-null here, because Settle never answers Ok for a null deal.
            if (a.Ok)
                NjordDebug.Log($"[Shop] Settled {d.Count} x {d.Prefab} q{d.Quality} at {a.UnitPrice} for buyer " +
                               $"{d.Buyer}: delivery {a.Delivery.Id}.");

            // An unreadable deal echoes nonce 0, which NewNonce never issues, so no pending deal
            // on the client can match it.
            _nview.InvokeRPC(sender, "Njord_ShopDealt", PackAnswer(d?.Nonce ?? 0, a));
        }

        /// <summary>
        /// The write order mirrors the reads in RPC_ShopDealt. Without a delivery, the id, coins
        /// and package go out as empty, 0 and no bytes.
        /// </summary>
        private static ZPackage PackAnswer(long nonce, NjordKnarrShop.Answer a)
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            // The nonce the answer answers, echoed so the client can match it to its deal.
            p.Write(nonce);
            p.Write(a.Ok);
            p.Write(a.Reason ?? "");
            p.Write(a.UnitPrice);
            p.Write(a.Delivery?.Id ?? "");
            p.Write(a.Delivery?.Coins ?? 0);
            p.Write(a.Delivery?.Package ?? new byte[0]);
            return p;
        }

        /// <summary>
        /// Runs on the requesting client; any read failure is logged and the answer is dropped.
        /// </summary>
        private void RPC_ShopDealt(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg.ReadInt() != 1) return;
                long nonce = pkg.ReadLong();
                var a = new NjordKnarrShop.Answer
                {
                    Ok = pkg.ReadBool(),
                    Reason = pkg.ReadString(),
                    UnitPrice = pkg.ReadInt(),
                };
                // The delivery fields are always read, even on a refusal, but they are kept only
                // when Ok is true.
                string id = pkg.ReadString();
                int coins = pkg.ReadInt();
                byte[] pkgBytes = pkg.ReadByteArray();
                if (a.Ok)
                    a.Delivery = new NjordKnarrShop.OwedRow
                        { Id = id, Buyer = NjordKnarrClient.LocalId, Coins = coins, Package = pkgBytes };

                NjordKnarrClient.OnAnswer(this, nonce, a);
            }
            catch (Exception e) { NjordDebug.Warn("[Shop] Could not read the shop's answer: " + e.Message); }
        }

        /// <summary>The buyer's end of acknowledging a delivery.</summary>
        public void Ack(string id)
        {
            // Sends the local id; the owner checks it against the sending peer before removing
            // anything.
            _nview.InvokeRPC("Njord_ShopAck", NjordKnarrClient.LocalId, id);
        }

        private void RPC_ShopAck(long sender, long playerId, string id)
        {
            if (!_nview.IsOwner()) return;
            // Only the buyer's own peer can drop the buyer's rows, and NjordKnarrShop.Ack also
            // requires the row's buyer to match.
            if (NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender) return;
            NjordKnarrShop.Ack(_ship, playerId, id);
        }

        /// <summary>
        /// Time.time of the last claim answered for each player, held in memory on the owning
        /// machine only.
        /// </summary>
        private readonly Dictionary<long, float> _lastClaim = new Dictionary<long, float>();

        /// <summary>The ship this component works on.</summary>
        public Ship Ship => _ship;

        /// <summary>Ask the boat again for every delivery still owed to this player.</summary>
        public void Claim()
        {
            _nview.InvokeRPC("Njord_ShopClaim", NjordKnarrClient.LocalId);
        }

        private void RPC_ShopClaim(long sender, long playerId)
        {
            if (!_nview.IsOwner()) return;
            if (NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender) return;
            // The collect button spams; one query is answered, not answered per click.
            if (_lastClaim.TryGetValue(playerId, out float last) && Time.time - last < 3f) return;
            _lastClaim[playerId] = Time.time;
            // Each owed row goes back as a success with nonce 0, so the client applies it or
            // re-acknowledges it through the same OnAnswer path.
            foreach (NjordKnarrShop.OwedRow row in NjordKnarrShop.OwedTo(_ship, playerId))
                _nview.InvokeRPC(sender, "Njord_ShopDealt",
                    PackAnswer(0, new NjordKnarrShop.Answer { Ok = true, Delivery = row }));
        }

        private void RPC_Sold(long sender, int sold, int coins, string why)
        {
            // Without a local player nothing is shown and LastSale is left unchanged.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (sold > 0)
                p.Message(MessageHud.MessageType.Center,
                    $"Sold {sold} crate{(sold == 1 ? "" : "s")} of trade goods for {coins} coins. The coins are in her hold.");
            else
                p.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(why) ? "Nothing was sold." : why);
            NjordKnarrClient.LastSale = (sold, coins, why);
        }

        /// <summary>Ask the shop to change its prices. Refused unless the sender built
        /// the ship, and honoured only by the one machine that owns the ZDO, so this
        /// is safe to send from anywhere.</summary>
        public void RequestSetPrices(long playerId, NjordKnarrShop.PriceList list)
        {
            // The list travels as its Encode text.
            _nview.InvokeRPC("Njord_ShopSet", playerId, NjordKnarrShop.Encode(list));
        }

        private void RPC_ShopSet(long sender, long playerId, string prices)
        {
            // Three gates in turn: this machine owns the ZDO, the sender controls playerId, and
            // playerId built the ship.
            if (!_nview.IsOwner()) return;
            if (NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender) return;
            if (!NjordKnarrShop.IsBuilder(_ship, playerId)) return;
            // Re-encode before storing, so what another client reads back is already
            // canonical rather than whatever text the sender typed.
            _nview.GetZDO().Set(NjordKnarrShop.KeyPrices, NjordKnarrShop.Encode(NjordKnarrShop.Decode(prices)));
        }

    }

    /// <summary>Client half: the buyer's view of a trade in flight.</summary>
    public static class NjordKnarrClient
    {
        /// <summary>The local player's id, or 0 when not in the world.</summary>
        public static long LocalId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>What the boat last answered, keyed by the nonce of the deal it
        /// answered.</summary>
        public static (long Nonce, NjordKnarrShop.Answer Answer) LastAnswer;

        /// <summary>What the boat last reported on a trader sale.</summary>
        public static (int Sold, int Coins, string Why) LastSale;

        /// <summary>
        /// A single shared cryptographic generator; NewNonce locks it before each use.
        /// </summary>
        private static readonly System.Security.Cryptography.RandomNumberGenerator Rng =
            System.Security.Cryptography.RandomNumberGenerator.Create();

        /// <summary>A random nonce for a new deal.</summary>
        public static long NewNonce()
        {
            byte[] b = new byte[8];
            lock (Rng) Rng.GetBytes(b);
            // Eight random bytes cover the whole long range, negatives included.
            long v = BitConverter.ToInt64(b, 0);
            return v == 0 ? 1 : v; // nonce 0 is the wire's "no nonce"
        }

        /// <summary>Apply a delivery and acknowledge it. One that cannot be applied
        /// is not acknowledged, so it stays owed on the boat.</summary>
        public static void OnAnswer(NjordKnarrNet net, long nonce, NjordKnarrShop.Answer a)
        {
            // Recorded before any check, so refusals are readable from LastAnswer as well.
            LastAnswer = (nonce, a);
            // Refusals and rows without an id end here, with nothing applied or acknowledged.
            if (!a.Ok || a.Delivery == null || string.IsNullOrEmpty(a.Delivery.Id)) return;

            if (Inbox.Contains(a.Delivery.Id))
            {
                net.Ack(a.Delivery.Id); // it arrived before and only the ack was lost
                return;
            }

            // Apply either takes both the coins and the goods or takes neither, so a failure here
            // leaves the pack unchanged.
            if (Apply(a.Delivery, out string why))
            {
                // Recorded before the ack is sent, so if the ack is lost, the re-offered row takes
                // the ack-only branch above.
                Inbox.Add(a.Delivery.Id);
                LastApplied = a.Delivery.Id;
                net.Ack(a.Delivery.Id);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    $"Bought for {a.Delivery.Coins} coins.");
            }
            else
            {
                // Leave it owed: nothing was paid and nothing was spent, and the
                // boat will offer it again the next time the buyer claims.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "The goods are waiting on her: " + why + " Collect them from her wares.");
            }
        }

        /// <summary>
        /// Id of the most recent delivery applied on this machine.
        /// </summary>
        public static string LastApplied;

        /// <summary>Delivery ids already applied on this machine, kept on disk so a
        /// delivery is never applied twice.</summary>
        public static class Inbox
        {
            /// <summary>
            /// Only the newest 500 ids are kept; older ones are forgotten.
            /// </summary>
            private const int Cap = 500;

            /// <summary>
            /// Loaded lazily on first use, then kept in memory for the session.
            /// </summary>
            private static List<string> _ids;

            /// <summary>
            /// A text file in the BepInEx config folder, one id per line.
            /// </summary>
            private static string FilePath =>
                System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "weldevex.njord.shop-inbox.txt");

            private static List<string> Ids
            {
                get
                {
                    if (_ids != null) return _ids;
                    _ids = new List<string>();
                    try
                    {
                        if (System.IO.File.Exists(FilePath))
                            _ids.AddRange(System.IO.File.ReadAllLines(FilePath).Where(l => l.Length > 0));
                    }
                    catch (Exception e) { NjordDebug.Warn("[Shop] Could not read the inbox: " + e.Message); }
                    return _ids;
                }
            }

            public static bool Contains(string id) => Ids.Contains(id);

            public static void Add(string id)
            {
                Ids.Add(id);
                // For example, with 500 ids stored, adding one makes 501, and the single oldest id
                // is removed.
                if (Ids.Count > Cap) Ids.RemoveRange(0, Ids.Count - Cap);
                try
                {
                    // Write to a temporary file and rename: a crash mid-write must not
                    // leave it empty, which would make every recorded delivery look new again.
                    string tmp = FilePath + ".tmp";
                    System.IO.File.WriteAllLines(tmp, Ids);
                    // File.Move will not replace an existing file, so the old one is deleted
                    // first.
                    if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                    System.IO.File.Move(tmp, FilePath);
                }
                catch (Exception e) { NjordDebug.Warn("[Shop] Could not save the inbox: " + e.Message); }
            }
        }

        /// <summary>Why the pack cannot take the delivery, or null if it can.</summary>
        public static string CanApply(NjordKnarrShop.OwedRow row, List<ItemDrop.ItemData> goods)
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p != null ? p.GetInventory() : null;
            // No local player, or no inventory, means nothing can be applied.
            if (inv == null) return "you are not in the world.";
            // Checks the coins in the live pack before anything is copied.
            if (inv.CountItems("$item_coins", -1, true) < row.Coins)
                return $"you need {row.Coins} coins.";

            // Every stack must fit, tried on a copy of the pack with the coins gone.
            Inventory trial = new Inventory("njord_trial", null, inv.GetWidth(), inv.GetHeight());
            // Clones keep their grid positions, so the trial pack has the same free slots as the
            // real one.
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                trial.AddItem(i.Clone(), i.m_gridPos);
            // The coins are removed first, because the slots they free may hold goods.
            trial.RemoveItem("$item_coins", row.Coins, -1, true);
            // Every stack is added in turn; the first one that does not fit refuses the whole
            // delivery.
            foreach (ItemDrop.ItemData g in goods)
                if (!trial.AddItem(g.Clone()))
                    return "your pack is full.";
            return null;
        }

        /// <summary>Spend the coins and take the goods, or take nothing.</summary>
        public static bool Apply(NjordKnarrShop.OwedRow row, out string why)
        {
            // Goods come from the saved inventory bytes in the row's package.
            List<ItemDrop.ItemData> goods = NjordKnarrShop.Unpack(row.Package);
            why = CanApply(row, goods);
            if (why != null) return false;

            // CanApply has already confirmed that a local player and inventory exist.
            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.RemoveItem("$item_coins", row.Coins, -1, true);

            // Should the space run out mid-way, the coins come back whole and
            // everything already taken goes with them.
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData i in goods)
            {
                ItemDrop.ItemData g = i.Clone();
                // The clone that was added is kept, so a rollback removes exactly what this loop
                // put in.
                if (!inv.AddItem(g))
                {
                    foreach (ItemDrop.ItemData t in taken) inv.RemoveItem(t);
                    GameObject coins = ObjectDB.instance?.GetItemPrefab("Coins");
                    // The coins come back as one add of the full amount from the Coins prefab.
                    if (coins != null) inv.AddItem(coins, row.Coins);
                    why = "your pack is full.";
                    return false;
                }
                taken.Add(g);
            }
            return true;
        }
    }
}
