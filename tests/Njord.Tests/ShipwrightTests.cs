/*
 * Tests the Harbourmaster's Shipwright panel and the shipyard, trade and first-hull services
 * behind it. Some steps go through TestWorld commands such as /click and /screen, which read the
 * panel back as text; others call the service methods directly. Her waits until the harbour is
 * placed and finds the Harbourmaster, and OpenPanel walks to her and uses her. Each test finds its
 * new hulls as the set difference of Ships() before and after. Tests give exactly the price they
 * expect to spend, so the pack ends where it started. The last group checks the cost, tier and
 * ledger parsers without the panel.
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
    // The Shipwright panel at the Harbourmaster sited at spawn (near (35, 31, 9), her slipway near (49, 30, 9)).
    // Every hull a test launches is its own (told apart from other tests' ships) and destroyed at its end.
    public class ShipwrightTests
    {
        /// <summary>
        /// Each entry holds the prefab name for /give, the shared name that CountItems matches, and
        /// the amount. The refit test's "180 Fine wood" is 60 × 3.
        /// </summary>
        private static readonly (string Item, string Word, int Amount)[] KarvePrice =
            { ("FineWood", "$item_finewood", 60), ("DeerHide", "$item_deerhide", 20), ("BronzeNails", "$item_bronzenails", 80), ("Resin", "$item_resin", 40) };

        /// <summary>
        /// xUnit makes a new instance for each test, so the world is booted before every test.
        /// </summary>
        public ShipwrightTests() { TestWorld.Boot(); }

        private static Player Me => Player.m_localPlayer;
        private static Inventory Pack => Me.GetInventory();

        /// <summary>
        /// Unsorted, because the results are only used as sets.
        /// </summary>
        private static Ship[] Ships() => Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);

        private static Trader Her()
        {
            TestWorld.Run("/goto 0 40 0");
            // Waits up to thirty one-second steps for the harbour to be placed. If it never is,
            // First below throws when no Harbourmaster exists.
            for (int i = 0; i < 30 && !NjordHarbour.IsPlaced; i++) TestWorld.Run("/wait 1");
            // Picks the Harbourmaster nearest the harbour's stand point.
            return Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Where(NjordHarbourPrefab.IsHarbourmaster)
                .OrderBy(t => Vector3.Distance(t.transform.position, NjordHarbour.Stand)).First();
        }

        // Stands beside her, uses her (the panel opens) and picks a tab with its button.
        private static Trader OpenPanel(string tab = null)
        {
            Trader her = Her();
            // Stands a metre off her on x and z, looks at her and uses her.
            TestWorld.Run(TestWorld.Goto(her.transform.position + new Vector3(1f, 0f, 1f)), "/look Harbourmaster", "/use");
            Assert.True(NjordShipwrightPanel.IsOpen);
            // A tab is chosen by clicking the button that carries its label.
            if (tab != null) TestWorld.Run("/click " + tab);
            return her;
        }

        private static void GiveKarvePrice(int times)
        {
            // Gives each line's amount times the multiple. The refit test gives twice the price,
            // which is what a tier-2 refit takes.
            foreach (var (item, _, amount) in KarvePrice) TestWorld.Run($"/give {item} {amount * times}");
        }

        private static void Destroy(params Ship[] ships)
        {
            // The panel is closed first; Destroy() with no hulls only closes the panel.
            NjordShipwrightPanel.Close();
            TestWorld.Remove(ships);
        }

        [Fact]
        public void Hulls_tab_buy_takes_the_price_and_launches_her_at_the_slipway_as_the_players()
        {
            Trader her = OpenPanel();
            // Counts are taken before the price is given, so equal counts afterwards mean exactly
            // the price was taken.
            int[] had = KarvePrice.Select(p => Pack.CountItems(p.Word)).ToArray();
            Ship[] before = Ships();
            GiveKarvePrice(1);

            string screen = TestWorld.Run("/click Buy", "/wait 0.1", "/screen");

            // Single fails unless the buy launched exactly one hull.
            Ship ship = Ships().Except(before).Single();
            try
            {
                Assert.StartsWith("Karve", ship.name);
                Assert.Contains("Karve launched. She's yours.", screen);
                Assert.Equal(had, KarvePrice.Select(p => Pack.CountItems(p.Word)).ToArray());
                // The buyer is recorded as the hull's creator.
                Assert.Equal(Me.GetPlayerID(), ship.GetComponent<Piece>().GetCreator());
                Vector3 slipway = NjordHarbourSite.LaunchPointNear(her.transform.position);
                Assert.InRange(Vector3.Distance(ship.transform.position, slipway), 0f, 30.1f);
                Assert.Equal(30f, ship.transform.position.y, 2);

                // Too few: the button says so and is dead; the sale itself refuses and takes nothing.
                TestWorld.Run("/give FineWood 10");
                // Splitting at the Raft label keeps only the Karve's row, which comes before it.
                Assert.Contains("[button, disabled] Not enough", TestWorld.Run("/screen").Split("[label] Raft")[0]);
                // A direct sale with only 10 Fine wood in the pack is refused with a reason.
                Assert.False(NjordShipyard.BuyHull(Me, "Karve", slipway, Vector3.right, out string why));
                Assert.Equal("You cannot pay for a Karve.", why);
                // The refused sale took nothing: the 10 Fine wood are still there, and no second
                // hull exists.
                Assert.Equal(had[0] + 10, Pack.CountItems("$item_finewood"));
                Assert.Equal(before.Length + 1, Ships().Length);
            }
            finally
            {
                // Takes back the extra Fine wood so the pack is left as it was.
                Pack.RemoveItem("$item_finewood", 10);
                Destroy(ship);
            }
        }

        [Fact]
        public void Refit_tab_pays_for_the_next_tier_of_the_ship_aboard_raising_her_health_and_her_stars()
        {
            Trader her = Her();
            GiveKarvePrice(1);
            Ship[] before = Ships();
            Vector3 slipway = NjordHarbourSite.LaunchPointNear(her.transform.position);
            // The heading is the direction from the Harbourmaster to the slipway.
            Assert.True(NjordShipyard.BuyHull(Me, "Karve", slipway, slipway - her.transform.position, out _));
            Ship ship = Ships().Except(before).Single();
            Ship loaded = null;
            WearNTear wear = ship.GetComponent<WearNTear>();
            // Health is read before any refit, as the base that the tier factors multiply.
            float baseHealth = wear.m_health;
            // Counts taken after the purchase, so the refit is checked against these counts alone.
            int[] had = KarvePrice.Select(p => Pack.CountItems(p.Word)).ToArray();
            try
            {
                OpenPanel();
                // Goes aboard, since the Refit tab works on the ship the player is on, then opens
                // the tab.
                TestWorld.Run(TestWorld.Goto(ship.transform.position + Vector3.up * 1.5f), "/wait 0.5", "/click Refit");
                GiveKarvePrice(2);
                // "#2" picks the second control labelled Refit, after the tab button clicked
                // above.
                string screen = TestWorld.Run("/click #2 Refit", "/wait 0.1", "/screen");

                Assert.Equal(2, NjordShipTier.Get(ship));
                Assert.Contains("Refitted to ★★.", screen);
                Assert.Contains("Aboard.", screen);
                Assert.Equal(had, KarvePrice.Select(p => Pack.CountItems(p.Word)).ToArray());
                // Tier 2 gives 1.25 times base health, in both the field and GetHealth.
                Assert.Equal(baseHealth * 1.25f, wear.m_health, 2);
                Assert.Equal(baseHealth * 1.25f, wear.GetHealth(), 2);
                // The helm hover begins with her stars in gold, two for tier 2.
                Assert.StartsWith("<color=#E6CC80>★★</color>\n", ship.m_shipControlls.GetHoverText());
                Assert.Contains("180  Fine wood", screen);   // the next tier: 3 times her price

                // At Upgrade_MaxTier no refit is offered, and none is sold.
                NjordConfig.Upgrade_MaxTier.Value = 2;
                // The short wait lets the panel redraw with the lowered maximum tier.
                screen = TestWorld.Run("/wait 0.1", "/screen");
                Assert.Contains("She is as good as this harbour can make her.", screen);
                // Checks only the text after the Karve label, where her refit button would be.
                Assert.DoesNotContain("[button] Refit\n", screen.Split("[label] Karve")[1]);
                // The direct refit call refuses as well, not just the panel.
                Assert.False(NjordShipyard.UpgradeShip(Me, ship, out string why));
                Assert.Equal("She is already as good as this harbour can make her.", why);
                NjordConfig.Upgrade_MaxTier.Value = 4;

                // A hull that loads with a tier on her ZDO gets its health from her Start.
                loaded = NjordShipyard.SpawnHull("Karve", slipway + new Vector3(0f, 0f, -40f), Vector3.right);
                // The tier is written to the ZDO before the hull's first frame. World.Frame then
                // runs her Start, which must apply tier 3 health, 1.6 times base.
                loaded.GetComponent<ZNetView>().GetZDO().Set(NjordShipTier.ZdoKey, 3);
                World.Frame();
                Assert.Equal(baseHealth * 1.6f, loaded.GetComponent<WearNTear>().m_health, 2);
            }
            finally
            {
                // Restored again here in case an assertion failed while the maximum was 2.
                NjordConfig.Upgrade_MaxTier.Value = 4;
                // loaded is still null if the test failed before spawning it.
                Destroy(ship, loaded);
            }
        }

        [Fact]
        public void First_boat_tab_grants_one_named_hull_per_player_until_revoked()
        {
            long id = Me.GetPlayerID();
            string ledger = Path.Combine(TestWorld.ConfigFolder, "Njord", NjordFirstBoat.LedgerFileName);
            // Clears any earlier grant, so this player may claim.
            NjordFirstBoat.Revoke(id);
            OpenPanel("Your First Hull");
            Ship[] before = Ships();
            // The expected hull name is built from the player's name.
            string name = NjordFirstBoat.BuildShipName(Me.GetPlayerName());

            string first = TestWorld.Run("/click Claim her", "/wait 0.1", "/screen");
            Ship[] granted = Ships().Except(before).ToArray();
            try
            {
                Ship ship = Assert.Single(granted);
                Assert.StartsWith(NjordConfig.Vendor_FirstBoat_Hull.Value, ship.name);
                Assert.Equal(name, NjordShipName.Get(ship));
                Assert.Contains("[label] " + name + " is yours. Fair winds.", first);
                // A ledger row begins with the player id and a tab.
                Assert.Contains(File.ReadAllLines(ledger), l => l.StartsWith(id + "\t"));

                string again = TestWorld.Run("/click Claim her", "/wait 0.1", "/screen");
                Assert.Contains("[label] You have had your hull from me. There is only the one.", again);
                // The refused second claim spawned nothing.
                Assert.Equal(before.Length + 1, Ships().Length);

                // "abc" is not a player id, so the command answers with its usage. The real id
                // then clears the grant.
                string revoke = TestWorld.Run("njord.firstboat.revoke abc", $"njord.firstboat.revoke {id}");
                Assert.Contains("Usage: njord.firstboat.revoke <playerID>", revoke);
                Assert.Contains($"Player {id} may claim a first hull again.", revoke);
                Assert.DoesNotContain(File.ReadAllLines(ledger), l => l.StartsWith(id + "\t"));

                TestWorld.Run("/click Claim her");
                granted = Ships().Except(before).ToArray();
                // After the revoke the player can claim again, which makes a second hull.
                Assert.Equal(2, granted.Length);
            }
            finally { Destroy(granted); }
        }

        [Fact]
        public void A_peer_can_neither_claim_another_players_first_hull_nor_grant_one()
        {
            const long peerId = 778001L;
            long id = Me.GetPlayerID();
            // Her() ensures the harbour is placed before its launch point is used.
            Her();
            // The local player starts with no grant.
            NjordFirstBoat.Revoke(id);
            Ship[] before = Ships();
            var ask = new ZPackage();
            // A request naming the local player's id, sent from the peer.
            ask.Write(NjordFirstBoat.WireVersion); ask.Write(id); ask.Write("Ingrid");
            var grant = new ZPackage();
            // A grant package: wire version, hull, launch point, heading and name.
            grant.Write(NjordFirstBoat.WireVersion); grant.Write("Raft"); grant.Write(NjordHarbour.Launch); grant.Write(Vector3.right); grant.Write("Ingrid's Pride");

            ZRoutedRpc.instance.StandInReceive(peerId, NjordFirstBoat.RpcRequest, ask);
            ZRoutedRpc.instance.StandInReceive(peerId, NjordFirstBoat.RpcGrant, grant);

            Ship[] spawned = Ships().Except(before).ToArray();
            // Hulls are removed before the asserts, so a failing test leaves none behind.
            Destroy(spawned);
            // Revoke returns false when the ledger holds no grant for the id, so the peer's
            // request won the player nothing.
            Assert.False(NjordFirstBoat.Revoke(id));   // the player's own grant is still unused
            Assert.Empty(spawned);
        }

        [Fact]
        public void Trade_tab_sells_crates_for_coins_each_stamped_with_where_it_was_bought()
        {
            Trader her = OpenPanel("Trade Goods");
            int coins = NjordTrade.Coins(Me);
            // Crates already in the pack, to be told apart from the ones bought here.
            var crates = Pack.GetAllItems().Where(NjordTrade.IsGoods).ToList();
            // Exactly the price of five crates.
            TestWorld.Run($"/give Coins {NjordTrade.GoodsPrice * 5}");

            string screen = TestWorld.Run("/click Buy 5", "/wait 0.1", "/screen");

            var bought = Pack.GetAllItems().Where(NjordTrade.IsGoods).Except(crates).ToList();
            try
            {
                Assert.Contains($"Bought 5 crates of trade goods for {NjordTrade.GoodsPrice * 5} coins.", screen);
                // The coins are back where they started, so the price was taken exactly.
                Assert.Equal(coins, NjordTrade.Coins(Me));
                Assert.Equal(5, bought.Count);
                // Each crate's custom data records where it was bought, as the formatted
                // Harbourmaster position.
                Assert.All(bought, c => Assert.Equal(NjordTrade.FormatOrigin(her.transform.position), c.m_customData[NjordTrade.OriginKey]));
            }
            finally
            {
                // Removes the crates and closes the panel.
                foreach (var crate in bought) Pack.RemoveItem(crate);
                Destroy();
            }
        }

        [Fact]
        public void Crates_that_do_not_fit_are_dropped_in_front_of_the_player()
        {
            Trader her = Her();
            TestWorld.Run(TestWorld.Goto(her.transform.position + new Vector3(1f, 0f, 1f)), $"/give Coins {NjordTrade.GoodsPrice * 3}");
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            // Adds stacks of 50 wood until one slot is left free or an add fails. For example, an
            // 8 × 4 pack stops at 31 items. woodAdded records how much wood to take back.
            int slots = Pack.GetWidth() * Pack.GetHeight(), woodAdded = 0;
            while (Pack.GetAllItems().Count < slots - 1 && Pack.AddItem(wood, 50)) woodAdded += 50;
            var dropsBefore = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            ItemDrop[] dropped = { };
            try
            {
                // Three crates are bought directly, without the panel.
                Assert.True(NjordTrade.Buy(Me, her.transform.position, 3, out string message));

                // New drops are those not in the earlier snapshot.
                dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(dropsBefore).ToArray();
                Assert.Contains("1 would not fit and is at your feet.", message);   // two fit: one slot, and the coins' slot
                Assert.Single(dropped);
                Assert.All(dropped, d => Assert.True(NjordTrade.IsGoods(d.m_itemData)));
                // The drop lands 1 to 2 m from the player.
                Assert.All(dropped, d => Assert.InRange(Vector3.Distance(d.transform.position, Me.transform.position), 1f, 2f));
            }
            finally
            {
                Pack.RemoveItem("$item_wood", woodAdded);
                // Removes crates from this test, plus any that were already in the pack.
                foreach (var crate in Pack.GetAllItems().Where(NjordTrade.IsGoods).ToList()) Pack.RemoveItem(crate);
                foreach (var d in dropped) ZNetScene.instance.Destroy(d.gameObject);
                World.Frame();
            }
        }

        [Fact]
        public void The_panel_closes_on_escape_past_twenty_metres_and_when_the_player_dies()
        {
            OpenPanel();
            TestWorld.Run("/key Escape");
            Assert.False(NjordShipwrightPanel.IsOpen);

            Trader her = OpenPanel();
            // 21 m is just past the twenty-metre limit.
            TestWorld.Run(TestWorld.Goto(her.transform.position + new Vector3(0f, 0f, 21f)));
            Assert.False(NjordShipwrightPanel.IsOpen);

            OpenPanel();
            try
            {
                // Zero health kills the player, and the frame after lets the panel react.
                Me.SetHealth(0f);
                World.Frame();
                Assert.False(NjordShipwrightPanel.IsOpen);
            }
            finally { Me.SetHealth(Me.GetMaxHealth()); }
        }

        [Fact]
        public void Parse_reads_amounts_skips_blanks_and_names_an_unknown_item_with_a_guess()
        {
            // Leading spaces, a blank entry and a trailing comma are all tolerated.
            var cost = NjordShipyardCosts.Parse(" FineWood:60, ,DeerHide: 20,");

            Assert.True(cost.IsValid);
            // Each line maps its prefab to the item's shared name.
            Assert.Equal(new[] { ("FineWood", "$item_finewood", 60), ("DeerHide", "$item_deerhide", 20) },
                cost.Lines.Select(l => (l.Prefab, l.SharedName, l.Amount)));
            // Blank entries alone leave no cost.
            Assert.Equal("no cost is set", NjordShipyardCosts.Parse(" , ").ErrorText);
            Assert.Equal("\"Wood\" is not PREFAB:AMOUNT", NjordShipyardCosts.Parse("Wood").ErrorText);
            // The error names the bad entry even after a valid one.
            Assert.Equal("\"Wood:0\" has no positive amount", NjordShipyardCosts.Parse("FineWood:1,Wood:0").ErrorText);
            // A close misspelling gets a suggestion.
            Assert.Equal("there is no item called \"BronzeNail\" in this world - did you mean \"BronzeNails\"?",
                NjordShipyardCosts.Parse("BronzeNail:120").ErrorText);
            // A name with nothing close gets no suggestion.
            Assert.Equal("there is no item called \"Kraken\" in this world", NjordShipyardCosts.Parse("Kraken:1").ErrorText);
        }

        [Fact]
        public void ForHull_takes_the_spec_by_hull_name_and_an_edited_one_shows_why_she_is_not_for_sale()
        {
            // Both helpers compare the described bills, not the cost objects.
            string Bill(string hull) => NjordShipyardCosts.Describe(NjordShipyardCosts.ForHull(hull));
            string Spec(ServerSync.SyncedConfigEntry<string> entry) => NjordShipyardCosts.Describe(NjordShipyardCosts.Parse(entry.Value));

            // The "(Clone)" suffix still matches the Karve's spec.
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Karve), Bill("Karve(Clone)"));
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Raft), Bill("Raft"));
            // VikingShip_Ashlands takes the Drakkar spec, not the Longship one.
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Drakkar), Bill("VikingShip_Ashlands"));
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Longship), Bill("VikingShip"));
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Knarr), Bill("Trailership"));
            // A hull with no spec of its own falls back to the default bill.
            Assert.Equal(Spec(NjordConfig.Vendor_Cost_Default), Bill("Dragonboat"));

            string raft = NjordConfig.Vendor_Cost_Raft.Value;
            try
            {
                NjordConfig.Vendor_Cost_Raft.Value = "Woods:40";
                OpenPanel();
                // The Raft's row shows why she can't be sold, with the suggestion.
                Assert.Contains("Not for sale — there is no item called \"Woods\" in this world - did you mean \"Wood\"?",
                    TestWorld.Run("/screen").Split("[label] Raft")[1]);
            }
            finally
            {
                NjordConfig.Vendor_Cost_Raft.Value = raft;
                Destroy();
            }
        }

        [Fact]
        public void A_bill_asked_for_before_the_item_database_is_up_is_read_again_once_it_is()
        {
            // The database is kept so its contents can be copied back.
            ObjectDB db = ObjectDB.instance;
            // Clears any bills already read, so ForHull reads again.
            NjordShipyardCosts.Reset();
            Object.DestroyImmediate(db);
            // With no item database the Raft's bill can't be valid.
            try { Assert.False(NjordShipyardCosts.ForHull("Raft").IsValid); }
            finally { new GameObject("_ObjectDB").AddComponent<ObjectDB>().CopyOtherDB(db); }
            // Valid now, so the earlier invalid result was not kept.
            Assert.True(NjordShipyardCosts.ForHull("Raft").IsValid);
        }

        [Fact]
        public void Take_rechecks_the_whole_bill_and_removes_nothing_when_one_line_is_short()
        {
            var pack = new Inventory("test", null, 8, 4);
            pack.AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 60);
            // 19 hides, one short of the bill.
            pack.AddItem(ObjectDB.instance.GetItemPrefab("DeerHide"), 19);
            var cost = NjordShipyardCosts.Parse("FineWood:60,DeerHide:20");

            // The Fine wood line could be paid, but nothing is taken because the hides are short.
            Assert.False(NjordShipyardCosts.Take(pack, cost));
            Assert.Equal(60, pack.CountItems("$item_finewood"));
            Assert.Equal(19, pack.CountItems("$item_deerhide"));

            pack.AddItem(ObjectDB.instance.GetItemPrefab("DeerHide"), 1);
            // With the hide added, the bill takes everything, leaving the pack empty.
            Assert.True(NjordShipyardCosts.Take(pack, cost));
            Assert.Empty(pack.GetAllItems());
        }

        [Fact]
        public void Tier_stats_are_parsed_and_clamped_and_a_bad_field_leaves_its_stat_alone()
        {
            string tier3 = NjordConfig.Upgrade_Tier3.Value;
            try
            {
                // Speed 50 is clamped to 10 and accel 0.01 to 0.1; cargo 12.6 ends at 8. Health
                // "abc", the unknown key and the entry with no colon are ignored, so health stays
                // 1.
                NjordConfig.Upgrade_Tier3.Value = "Speed:50, accel:0.01,health:abc,cargo:12.6,bogus:2,nocolon";
                NjordShipTier.TierStats stats = NjordShipTier.StatsFor(3);

                Assert.Equal((10f, 0.1f, 1f, 8), (stats.Speed, stats.Accel, stats.Health, stats.Cargo));
                // Health 0.01 is raised to 0.1 and cargo -3 to 0; speed, not given, stays 1.
                NjordConfig.Upgrade_Tier3.Value = "health:0.01,cargo:-3";
                stats = NjordShipTier.StatsFor(3);
                Assert.Equal((1f, 0.1f, 0), (stats.Speed, stats.Health, stats.Cargo));
                // A tier with no entry gets the base stats.
                Assert.Equal(NjordShipTier.TierStats.Base, NjordShipTier.StatsFor(5));
            }
            finally { NjordConfig.Upgrade_Tier3.Value = tier3; }
        }

        [Fact]
        public void The_refit_price_is_the_hull_price_times_the_tiers_multiplier_rounded_up()
        {
            string multipliers = NjordConfig.Upgrade_CostMultiplier.Value;
            try
            {
                // Tier 2 reads 1.5. Tier 3's entry "x" can't be read and tier 4 has none, so each
                // falls back to its own number.
                NjordConfig.Upgrade_CostMultiplier.Value = "1.5, x";

                Assert.Equal(1.5f, NjordShipyard.CostMultiplierFor(2));
                Assert.Equal(3f, NjordShipyard.CostMultiplierFor(3));   // unreadable: the tier itself
                Assert.Equal(4f, NjordShipyard.CostMultiplierFor(4));   // missing: the tier itself
                // Amounts are rounded up: 3 × 1.5 = 4.5 gives 5, and 1 × 1.5 = 1.5 gives 2.
                var bill = NjordShipyardCosts.Scaled(NjordShipyardCosts.Parse("FineWood:3,Resin:1"), 1.5f);
                Assert.Equal(new[] { 5, 2 }, bill.Lines.Select(l => l.Amount));
                // Even a small factor leaves at least 1 of each: 0.3 and 0.1 both round up to 1.
                Assert.Equal(new[] { 1, 1 }, NjordShipyardCosts.Scaled(NjordShipyardCosts.Parse("FineWood:3,Resin:1"), 0.1f).Lines.Select(l => l.Amount));
            }
            finally { NjordConfig.Upgrade_CostMultiplier.Value = multipliers; }
        }

        [Fact]
        public void The_grant_ledger_is_read_back_after_a_restart_and_Revoke_rewrites_it()
        {
            string ledger = Path.Combine(TestWorld.ConfigFolder, "Njord", NjordFirstBoat.LedgerFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(ledger));
            // Three rows: a full grant, one whose id isn't a number, and one with only two
            // columns.
            File.AppendAllLines(ledger, new[] { "424242\tOla\tRaft\t2024-01-01T00:00:00Z", "x1\tBad\tRaft", "515151\tEir" });

            NjordFirstBoat.Shutdown();   // as the world closes: the next use reads the ledger afresh

            // The first revoke removes the grant read from the file; the second finds nothing.
            Assert.True(NjordFirstBoat.Revoke(424242));
            Assert.False(NjordFirstBoat.Revoke(424242));
            Assert.False(NjordFirstBoat.Revoke(515151));   // too few columns: not a grant
            string[] rows = File.ReadAllLines(ledger);
            Assert.DoesNotContain(rows, l => l.StartsWith("424242\t"));
            // Rewriting the ledger keeps the row it couldn't read.
            Assert.Contains("x1\tBad\tRaft", rows);
        }
    }
}
