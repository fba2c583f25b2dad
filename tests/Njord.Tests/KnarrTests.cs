/*
 * Covers the Knarr, a ship that takes the Trailership's place on the hammer. It checks her prefab
 * parts, hold size, mass, health and renamable words, and how a heavy hold lowers her speed cap.
 * It also checks the sale of stamped trade-goods crates to a moored trader by distance. The player
 * shop in her hold is checked too: prices saved in her ZDO, buying as another player, deals left
 * owed, and RPCs that name someone else. Pure helpers are checked for pricing, cargo factor, price
 * decoding and the nonce ring. Each ship test spawns her at its own z in the band, switches the
 * player's identity when it needs another buyer, and undoes both in finally.
 */
using System.IO;
using System.Linq;
using Njord.Core;
using Njord.HUD;
using NjordHost;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    // The Knarr's coast band: z between -260 and -140. Each test spawns its own Knarr from the beach (x = 40, she
    // lies afloat at x = 53 facing the sea) and destroys what it spawned; the shop tests give the player back.
    public class KnarrTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the world is booted before every test in
        /// this class.
        /// </summary>
        public KnarrTests() { TestWorld.Boot(); }

        private static Player Me => Player.m_localPlayer;

        private static Ship SpawnKnarr(float z)
        {
            // Ships that already exist are taken out by set difference. Single throws unless the
            // spawn made exactly one new ship.
            var before = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            // The player is turned toward the sea (+x) before the spawn, which fits the class note
            // that she lies afloat at x = 53 facing it.
            Me.transform.rotation = Quaternion.LookRotation(Vector3.right);
            TestWorld.Run(TestWorld.Goto(new Vector3(40f, 31f, z)), "/spawn Trailership");
            return Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Except(before).Single();
        }

        // Stands by her hold and looks at it.
        private static string AtHold(Ship ship, params string[] then)
        {
            // Her hold is the Container among her children. The player is put 0.5 m above and 1 m
            // along z from it before looking at the chest, and the extra commands follow in the
            // same run.
            Vector3 hold = ship.GetComponentInChildren<Container>().transform.position;
            return TestWorld.Run(new[] { TestWorld.Goto(hold + new Vector3(0f, 0.5f, 1f)), "/look piece_chest" }.Concat(then).ToArray());
        }

        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

        /// <summary>
        /// The shop panel and any other open window are closed before the objects are removed, so
        /// no open UI is left pointing at a removed ship.
        /// </summary>
        private static void Destroy(params Component[] things)
        {
            NjordKnarrShopPanel.Close();
            TestWorld.Run("/key Escape");
            TestWorld.Remove(things);
        }

        [Fact]
        public void Knarr_takes_the_Trailerships_place_on_the_hammer_with_her_hold_mass_and_words()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Trailership");
            Assert.NotNull(prefab.GetComponent<NjordKnarrMark>());
            Assert.NotNull(prefab.GetComponent<NjordKnarrNet>());
            Assert.NotNull(Item(NjordTrade.GoodsPrefabName));
            Assert.Contains("Hammer piece 5 of 6: Trailership \"Knarr\" after VikingShip, cost FineWood 80, ElderBark 60, IronNails 120, LinenThread 20",
                TestWorld.Run("/find Knarr"));

            Ship ship = SpawnKnarr(-150f);
            try
            {
                // The message gives the hold's size as 8 by 5, and later tests count on these 40
                // slots.
                Assert.Contains("opened Knarr (8x5)", AtHold(ship, "/use"));
                Assert.Equal(2600f, ship.GetComponent<Rigidbody>().mass);
                Assert.Equal(1500f, ship.GetComponent<WearNTear>().m_health);
                Assert.Equal("Knarr", Localization.instance.Localize("$njord_knarr"));
                Assert.Equal("Trade goods", Localization.instance.Localize("$njord_tradegoods"));

                // Changing the config value renames her at once through the same localization key.
                // The finally block sets the name back.
                NjordConfig.Knarr_Name.Value = "Byrding";
                Assert.Equal("Byrding", Localization.instance.Localize("$njord_knarr"));
            }
            finally
            {
                NjordConfig.Knarr_Name.Value = "Knarr";
                Destroy(ship);
            }
        }

        [Fact]
        public void A_heavy_hold_lowers_her_cap_under_sail()
        {
            Ship ship = SpawnKnarr(-170f);
            try
            {
                NjordKnarrShop.Hold(ship).AddItem(Item("Wood"), 750);   // 1500 kg, Knarr_CargoHeavyKg
                // The 1500 kg in the hold reaches the heavy weight, so the cap is the Knarr's full
                // speed times the heavy-cargo factor.
                float cap = NjordConfig.MaxSpeed_Knarr.Value * NjordConfig.Knarr_CargoHeavySpeed.Value;
                Vector3 helm = ship.m_shipControlls.transform.position;
                // The player goes to the helm, uses the rudder and sets full sail. The 25-second
                // wait gives her time to reach the capped speed.
                TestWorld.Run(TestWorld.Goto(helm), "/look rudder", "/use", "/sail full", "/wait 25");

                Assert.Equal(cap, NjordShipSpeed.GetMaxSpeedForShip(ship), 3);
                Assert.InRange(ship.m_body.linearVelocity.magnitude, cap - 1f, cap + 0.5f);   // unladen she makes 21
            }
            finally
            {
                // The sail is stopped and Space pressed before she is removed.
                TestWorld.Run("/sail stop", "/key Space");
                Destroy(ship);
            }
        }

        [Fact]
        public void Moored_by_a_trader_her_crates_sell_for_the_distance_they_came_and_the_coins_go_in_her_hold()
        {
            Ship ship = SpawnKnarr(-190f);
            // Haldor is spawned on the beach beside her. The next line takes the Trader nearest
            // the player as that trader.
            TestWorld.Run(TestWorld.Goto(new Vector3(30f, 33f, -190f)), "/spawn Haldor");
            Trader trader = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).OrderBy(t => Vector3.Distance(t.transform.position, Me.transform.position)).First();
            try
            {
                Inventory hold = NjordKnarrShop.Hold(ship);
                // The crates are stamped 2000 m along -z from the trader, so they are sold 2 km
                // from where they were bought.
                Vector3 bought = trader.transform.position - new Vector3(0f, 0f, 2000f);
                hold.AddItem(NjordTrade.NewCrate(bought));
                hold.AddItem(NjordTrade.NewCrate(bought));
                // This is Price with base 60, floor 0.8 and 0.6 per km: 60 × (0.8 + 1.2) = 120 a
                // crate, so 240 for the two.
                int each = Mathf.RoundToInt(60f * (0.8f + 0.6f * 2f));

                Assert.Contains($"sell the Knarr's trade goods (2 crates, {2 * each} coins)", TestWorld.Run("/look Haldor", "/hover"));
                Assert.Contains($"Sold 2 crates of trade goods for {2 * each} coins.", TestWorld.Run("/use alt"));
                // The payment goes into her hold, not to the player, and every crate leaves the
                // hold.
                Assert.Equal(0, hold.GetAllItems().Count(NjordTrade.IsGoods));
                Assert.Equal(2 * each, hold.CountItems("$item_coins"));
            }
            finally { Destroy(ship, trader); }
        }

        [Fact]
        public void Selling_is_refused_while_she_sails_and_with_no_crates_the_trader_trades_as_usual()
        {
            Ship ship = SpawnKnarr(-210f);
            TestWorld.Run(TestWorld.Goto(new Vector3(30f, 33f, -210f)), "/spawn Haldor");
            Trader trader = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).OrderBy(t => Vector3.Distance(t.transform.position, Me.transform.position)).First();
            try
            {
                // With no crates in her hold, alt-use on the trader opens the trader's own store.
                Assert.Contains("opened her store", TestWorld.Run("/look Haldor", "/use alt"));

                NjordKnarrShop.Hold(ship).AddItem(NjordTrade.NewCrate(trader.transform.position));
                // A speed of 3 along her heading counts as sailing, so the sale is refused and the
                // crate stays in the hold.
                ship.m_body.linearVelocity = ship.transform.forward * 3f;
                Assert.Contains("She has to be moored, not sailing.", TestWorld.Run("/use alt"));
                Assert.Equal(1, NjordKnarrShop.Hold(ship).GetAllItems().Count(NjordTrade.IsGoods));
            }
            finally { Destroy(ship, trader); }
        }

        [Fact]
        public void Her_builder_prices_and_opens_the_shop_and_another_player_buys_from_it()
        {
            long myId = Me.GetPlayerID();
            string myName = Me.GetPlayerName();
            Ship ship = SpawnKnarr(-230f);
            Container chest = ship.GetComponentInChildren<Container>();
            try
            {
                chest.GetInventory().AddItem(Item("Resin"), 20);
                chest.GetInventory().AddItem(Item("Wood"), 20);
                // The builder's alt-use on the hold opens the shop panel for setting prices.
                AtHold(ship, "/use alt");
                Assert.True(NjordKnarrShopPanel.IsOpen);
                // Rows by name: Resin's price is not a number and is left out.
                TestWorld.Run("/type #1 abc", "/type #2 7", "/click shut", "/click Save", "/key Escape");
                // The saved string is an open flag, then "|", then entries of the form
                // Prefab:quality=price joined by ";". Here it holds only Wood at quality 1 for 7
                // coins.
                Assert.Equal("1|Wood:1=7", NjordKnarrShop.Zdo(ship).GetString(NjordKnarrShop.KeyPrices, ""));

                // The player becomes a different one, id 2002, with 30 coins.
                TestWorld.Run("/player 2002 Bjorn", "/give Coins 30");
                // While the shop is open, a plain use by someone other than the builder is
                // refused. Chest access holds only for the builder's id.
                Assert.Contains("Her hold is her trader's while the shop is open", TestWorld.Run("/use"));
                Assert.False(chest.CheckAccess(2002L));
                Assert.True(chest.CheckAccess(myId));

                TestWorld.Run("/use alt", "/type #1 5");
                // Five wood at 7 coins each is 35 coins, more than the 30 held, so nothing changes
                // hands.
                Assert.Contains("That is 35 coins; you have 30.", TestWorld.Run("/click Buy", "/wait 0.1", "/screen"));
                TestWorld.Run("/type #1 3");
                // Three at 7 costs 21 coins. The buyer keeps 9 of 30, and the chest ends with 17
                // wood and 21 coins.
                Assert.Contains("Bought for 21 coins.", TestWorld.Run("/click Buy"));
                Assert.Equal(3, Me.GetInventory().CountItems("$item_wood"));
                Assert.Equal(9, Me.GetInventory().CountItems("$item_coins"));
                Assert.Equal(17, chest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(21, chest.GetInventory().CountItems("$item_coins"));
                // The delivery the buyer applied is written to a shop-inbox file in the config
                // folder, and nothing remains owed to that buyer.
                Assert.Contains(NjordKnarrClient.LastApplied, File.ReadAllLines(Path.Combine(TestWorld.ConfigFolder, "weldevex.njord.shop-inbox.txt")));
                Assert.Empty(NjordKnarrShop.OwedTo(ship, 2002L));
            }
            finally
            {
                Destroy(ship);
                TestWorld.Run($"/player {myId} {myName}");
            }
        }

        [Fact]
        public void A_deal_left_owed_is_collected_once_and_a_replayed_delivery_is_only_acknowledged()
        {
            long myId = Me.GetPlayerID();
            string myName = Me.GetPlayerName();
            Ship ship = SpawnKnarr(-250f);
            Container chest = ship.GetComponentInChildren<Container>();
            try
            {
                chest.GetInventory().AddItem(Item("Resin"), 20);
                NjordKnarrNet.Of(ship).RequestSetPrices(myId, Shop(5));
                // The deal is settled on the ship's side for buyer 2003 while that player is not
                // present, so the two resin wait in her hold as a delivery owed to that id.
                var owed = NjordKnarrShop.Settle(ship, chest, Deal(2003L, 2, 5, 50));
                Assert.True(owed.Ok);

                TestWorld.Run("/player 2003 Sigrid", "/give Coins 10");
                Assert.Contains("1 deal waiting for you to collect.", AtHold(ship, "/use alt", "/wait 0.1", "/screen"));
                // Collecting charges the 2 × 5 = 10 coins the deal recorded, which uses up the
                // buyer's 10 coins.
                Assert.Contains("Bought for 10 coins.", TestWorld.Run("/click Collect"));
                Assert.Equal(2, Me.GetInventory().CountItems("$item_resin"));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_coins"));
                Assert.Empty(NjordKnarrShop.OwedTo(ship, 2003L));

                // The same answer is fed in again. Its delivery was already applied, so the resin
                // count stays at 2.
                NjordKnarrClient.OnAnswer(NjordKnarrNet.Of(ship), 0L, owed);
                Assert.Equal(2, Me.GetInventory().CountItems("$item_resin"));
            }
            finally
            {
                Destroy(ship);
                TestWorld.Run($"/player {myId} {myName}");
            }
        }

        [Fact]
        public void A_player_naming_her_builder_or_another_buyer_changes_neither_her_prices_nor_their_deliveries()
        {
            long myId = Me.GetPlayerID();
            string myName = Me.GetPlayerName();
            Ship ship = SpawnKnarr(-240f);
            Container chest = ship.GetComponentInChildren<Container>();
            NjordKnarrNet net = NjordKnarrNet.Of(ship);
            try
            {
                chest.GetInventory().AddItem(Item("Resin"), 20);
                net.RequestSetPrices(myId, Shop(5));
                var owed = NjordKnarrShop.Settle(ship, chest, Deal(2004L, 2, 5, 50));

                // Player 2005 is neither her builder nor buyer 2004. Every call after this one
                // names one of those two.
                TestWorld.Run("/player 2005 Ulf", "/give Coins 10");
                net.RequestSetPrices(myId, Shop(1));
                net.RequestDeal(Deal(2004L, 1, 5, 10));
                ship.GetComponent<ZNetView>().InvokeRPC("Njord_ShopClaim", 2004L);
                ship.GetComponent<ZNetView>().InvokeRPC("Njord_ShopAck", 2004L, owed.Delivery.Id);
                // The price stays at 5, the caller gets no resin, and the delivery owed to 2004 is
                // still the same single entry.
                Assert.Equal("1|Resin:1=5", NjordKnarrShop.Zdo(ship).GetString(NjordKnarrShop.KeyPrices, ""));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_resin"));
                Assert.Equal(owed.Delivery.Id, NjordKnarrShop.OwedTo(ship, 2004L).Single().Id);
            }
            finally
            {
                Destroy(ship);
                TestWorld.Run($"/player {myId} {myName}");
            }
        }

        /// <summary>
        /// Builds an open price list with one ware, Resin at quality 1, at the given price.
        /// </summary>
        private static NjordKnarrShop.PriceList Shop(int resin)
        {
            var list = new NjordKnarrShop.PriceList { Open = true };
            list.Prices[new NjordKnarrShop.Ware("Resin", 1)] = resin;
            return list;
        }

        /// <summary>
        /// Each call draws a new nonce, so separate Deal calls never count as a replay. Passing the
        /// same Deal object twice is how a replay is made.
        /// </summary>
        private static NjordKnarrShop.Deal Deal(long buyer, int count, int seen, int coins) => new NjordKnarrShop.Deal
        { Nonce = NjordKnarrClient.NewNonce(), Buyer = buyer, Prefab = "Resin", Quality = 1, Count = count, UnitPriceSeen = seen, CoinsHave = coins };

        [Fact]
        public void Sale_price_grows_with_distance_from_the_floor_up_to_the_cap()
        {
            // The arguments are base, km, floor, per-km rate and cap factor. At 0 km the factor is
            // 0.8, giving 48, and a negative distance counts as 0. At 5 km it is 0.8 + 3 = 3.8,
            // giving 228. At 10 km it would be 6.8 and is capped at 4, giving 240.
            Assert.Equal(48, NjordTrade.Price(60, 0f, 0.8f, 0.6f, 4f));
            Assert.Equal(48, NjordTrade.Price(60, -3f, 0.8f, 0.6f, 4f));
            Assert.Equal(228, NjordTrade.Price(60, 5f, 0.8f, 0.6f, 4f));
            Assert.Equal(240, NjordTrade.Price(60, 10f, 0.8f, 0.6f, 4f));
            // The crate's stamp gives the distance: bought at the origin, sold 5 km off; none counts as 0 km.
            Assert.Equal(228, NjordTrade.PriceFor(NjordTrade.NewCrate(Vector3.zero), new Vector3(3000f, 30f, 4000f)));
            ItemDrop.ItemData unstamped = NjordTrade.NewCrate(Vector3.zero);
            unstamped.m_customData.Clear();
            Assert.Equal(48, NjordTrade.PriceFor(unstamped, new Vector3(3000f, 30f, 4000f)));
        }

        [Fact]
        public void Cargo_factor_is_full_up_to_the_light_weight_and_ramps_to_the_floor_at_the_heavy()
        {
            // The arguments are cargo kg, light kg, heavy kg and floor. At 900 kg, halfway from
            // 300 to 1500, the factor falls halfway from 1 toward 0.7, which is 0.85.
            Assert.Equal(1f, NjordKnarr.CargoFactor(300f, 300f, 1500f, 0.7f));
            Assert.Equal(0.85f, NjordKnarr.CargoFactor(900f, 300f, 1500f, 0.7f), 4);
            Assert.Equal(0.7f, NjordKnarr.CargoFactor(3000f, 300f, 1500f, 0.7f), 4);
            // No ramp when heavy is not above light: the floor once past light.
            Assert.Equal(0.7f, NjordKnarr.CargoFactor(301f, 300f, 300f, 0.7f), 4);
            // A floor above 1 never raises the factor: the result stays 1 even far past heavy.
            Assert.Equal(1f, NjordKnarr.CargoFactor(5000f, 300f, 1500f, 2f));
        }

        [Fact]
        public void Price_list_is_written_to_her_zdo_by_her_builder_only_and_read_back()
        {
            long myId = Me.GetPlayerID();
            Ship ship = SpawnKnarr(-140f);
            try
            {
                var list = Shop(7);
                list.Prices[new NjordKnarrShop.Ware("Wood", 2)] = 3;
                // The Coins row priced 0 does not appear in the saved string.
                list.Prices[new NjordKnarrShop.Ware("Coins", 1)] = 0;
                NjordKnarrNet.Of(ship).RequestSetPrices(myId, list);
                // A request naming a different builder id is ignored, so Resin keeps the 7 from
                // the first request.
                NjordKnarrNet.Of(ship).RequestSetPrices(myId + 1, Shop(99));

                Assert.Equal("1|Resin:1=7;Wood:2=3", NjordKnarrShop.Zdo(ship).GetString(NjordKnarrShop.KeyPrices, ""));
                var back = NjordKnarrShop.Prices(ship);
                Assert.True(back.Open);
                Assert.Equal(2, back.Prices.Count);
                Assert.Equal(3, back.Prices[new NjordKnarrShop.Ware("Wood", 2)]);
                // Only Resin:1=7 survives. "bad" has no fields, "Wood=3" has no quality, "x" is
                // not a number and -2 is negative.
                Assert.Single(NjordKnarrShop.Decode("0|Resin:1=7;bad;Wood=3;Resin:2=x;Wood:1=-2").Prices);
            }
            finally { Destroy(ship); }
        }

        [Fact]
        public void Settle_refuses_own_boat_changed_price_short_coins_a_full_hold_and_a_replayed_nonce()
        {
            long myId = Me.GetPlayerID();
            Ship ship = SpawnKnarr(-160f);
            Container chest = ship.GetComponentInChildren<Container>();
            Inventory hold = chest.GetInventory();
            try
            {
                hold.AddItem(Item("Resin"), 20);
                NjordKnarrNet.Of(ship).RequestSetPrices(myId, Shop(7));

                // A buyer with the builder's id is refused before any price or coin check.
                Assert.Equal(NjordKnarrShop.Reason.OwnBoat, NjordKnarrShop.Settle(ship, chest, Deal(myId, 1, 7, 99)).Reason);
                // The buyer saw 6 while the price is 7. The refusal carries the current price
                // back.
                var changed = NjordKnarrShop.Settle(ship, chest, Deal(5L, 1, 6, 99));
                Assert.Equal(NjordKnarrShop.Reason.PriceChanged, changed.Reason);
                Assert.Equal(7, changed.UnitPrice);
                // Two resin at 7 come to 14 coins, one more than the 13 held.
                Assert.Equal(NjordKnarrShop.Reason.CoinsShort, NjordKnarrShop.Settle(ship, chest, Deal(5L, 2, 7, 13)).Reason);

                var deal = Deal(5L, 1, 7, 99);
                Assert.True(NjordKnarrShop.Settle(ship, chest, deal).Ok);
                // The same Deal object carries the same nonce, so the second settle is refused and
                // only one resin left the hold.
                Assert.Equal(NjordKnarrShop.Reason.Duplicate, NjordKnarrShop.Settle(ship, chest, deal).Reason);
                Assert.Equal(19, hold.CountItems("$item_resin"));

                // Every slot full and no stack of coins: the coins have nowhere to go and the goods stay.
                hold.RemoveItem("$item_coins", 7);
                // One slot holds the 19 resin, and the other width × height − 1 slots take 50 wood
                // each, which is 1950 for the 8 by 5 hold.
                hold.AddItem(Item("Wood"), 50 * (hold.GetWidth() * hold.GetHeight() - 1));
                Assert.Equal(NjordKnarrShop.Reason.HoldFull, NjordKnarrShop.Settle(ship, chest, Deal(5L, 1, 7, 99)).Reason);
                Assert.Equal(19, hold.CountItems("$item_resin"));

                // The ring is filled with 1 to NonceRing. Adding one more drops the oldest, so the
                // list then starts at 2 and ends with the new nonce, keeping its length.
                string ring = string.Join(",", Enumerable.Range(1, NjordKnarrShop.NonceRing));
                Assert.Equal(new long[] { 2, NjordKnarrShop.NonceRing + 1 },
                    new[] { NjordKnarrShop.Nonces(NjordKnarrShop.AddNonce(ring, NjordKnarrShop.NonceRing + 1)).First(), NjordKnarrShop.Nonces(NjordKnarrShop.AddNonce(ring, NjordKnarrShop.NonceRing + 1)).Last() });
            }
            finally { Destroy(ship); }
        }
    }
}
