/*
 * Drives a running world through console commands to check the Harbourmaster, a trader with an
 * empty stock. She is sited on the beach near the spawn, and the place, find, remove, placeat and
 * forget commands act on her sites and the ledger file. Site finding weighs beach height and water
 * depth, a restart reads the ledger in both its formats, and her hover and use open the shipwright
 * panel. The world is shared between the tests, so most of them first wait for the spawn site
 * through SitedAtSpawn. The tests that add sites or rewrite the ledger undo that in a finally
 * block.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Njord.Core;
using Njord.HUD;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    // The Harbourmaster's coast band: z between -60 and 60 around the spawn (the origin); the beach the fixed
    // terrain gives there runs from x = 27.2 (33.2 above the water) to x = 38.4 (30.4 above it).
    public class HarbourTests
    {
        /// <summary>
        /// The ledger file sits in the Njord folder under the world's config folder. Tests read it
        /// back, and one test overwrites it and then restores it.
        /// </summary>
        private static string LedgerPath => Path.Combine(TestWorld.ConfigFolder, "Njord", NjordHarbour.LedgerFileName);

        /// <summary>
        /// Every Trader in the scene that NjordHarbourPrefab.IsHarbourmaster accepts, wherever she
        /// stands.
        /// </summary>
        private static Trader[] Harbourmasters() =>
            Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Where(NjordHarbourPrefab.IsHarbourmaster).ToArray();

        /// <summary>
        /// Returns null when no Harbourmaster exists, through FirstOrDefault.
        /// </summary>
        private static Trader NearestHarbourmaster(Vector3 to) =>
            Harbourmasters().OrderBy(t => Vector3.Distance(t.transform.position, to)).FirstOrDefault();

        // The session's own siting near the spawn: the player stands at the spawn until she is posted.
        private static Trader SitedAtSpawn()
        {
            // After at most 30 one-second waits it returns the nearest Harbourmaster even if
            // IsPlaced never turned true, which can be null.
            TestWorld.Run("/goto 0 40 0");
            for (int i = 0; i < 30 && !NjordHarbour.IsPlaced; i++) TestWorld.Run("/wait 1");
            return NearestHarbourmaster(Vector3.zero);
        }

        // The session's loading of the ledger, as a later start does it: the harbour is shut down with the
        // world and started again with the next one.
        private static void Restart()
        {
            // The shutdown comes first, so the next start reads the ledger afresh instead of
            // keeping sites already in memory.
            NjordHarbour.Shutdown();
            var start = NjordHarbour.InitWhenReady();
            // InitWhenReady hands back an enumerator. Draining it here in one go means the ledger
            // has been read before the caller's asserts run.
            while (start.MoveNext()) { }
        }

        [Fact]
        public void At_session_start_she_is_sited_on_the_beach_near_spawn_facing_the_water_and_recorded()
        {
            Trader her = SitedAtSpawn();

            Assert.NotNull(her);
            Assert.StartsWith(NjordHarbourPrefab.PrefabName, her.gameObject.name);
            Assert.Equal("Harbourmaster", her.m_name);
            Assert.Empty(her.m_items);
            Vector3 at = her.transform.position;
            // The distance is measured flat, with y set to 0, so only how far along the ground she
            // stands from the spawn counts.
            Assert.InRange(Vector3.Distance(new Vector3(at.x, 0f, at.z), Vector3.zero), 18f, 80f);
            // The height window is the beach range given in the class note, from 30.4 at the
            // water's edge up to 33.2.
            Assert.InRange(at.y, 30.4f, 33.2f);
            // A forward x above 0.9 keeps her heading within about 26 degrees of +x.
            Assert.True(her.transform.forward.x > 0.9f, "she faces the sea (+x)");

            // The invariant culture writes x with a dot and up to three decimals. For example x =
            // 33.25 gives the prefix "harbour\t33.25\t", which must open one of the ledger's
            // lines.
            string row = string.Format(CultureInfo.InvariantCulture, "harbour\t{0:0.###}\t", at.x);
            Assert.Contains(File.ReadAllLines(LedgerPath), l => l.StartsWith(row));
        }

        [Fact]
        public void Place_posts_a_second_one_that_find_reports_and_remove_dismisses()
        {
            SitedAtSpawn();
            // The point z = 50 lies inside the band, and 36 lies on the beach between 27.2 and
            // 38.4.
            TestWorld.Run("/goto 36 31 50");

            // The outputs of all three commands come back as one string, so the place message and
            // the find listing are checked together.
            string placed = TestWorld.Run("njord.harbour.place", "/wait 0.1", "njord.harbour.find");

            Assert.Contains("Posting the Harbourmaster at (36.00, 31.00, 50.00).", placed);
            Assert.Contains("Harbour at (36.00, 31.00, 50.00), slipway at (50.00, 30.00, 50.00) (0m away) (placed by Thorvald).", placed);
            // Find also lists the spawn site, so the listing holds both harbours.
            Assert.Contains("Harbour at " + NjordHarbour.Stand, placed);
            Assert.True(Vector3.Distance(NearestHarbourmaster(new Vector3(36f, 31f, 50f)).transform.position, new Vector3(36f, 31f, 50f)) < 0.1f);

            // Only the posted one is dismissed. The lines after it check that the spawn site
            // survives both in the find output and in IsPlaced.
            Assert.Contains("Dismissed 1 Harbourmaster(s).", TestWorld.Run("njord.harbour.remove"));
            Assert.DoesNotContain("(36.00, 31.00, 50.00)", TestWorld.Run("njord.harbour.find"));
            Assert.DoesNotContain(Harbourmasters(), t => Vector3.Distance(t.transform.position, new Vector3(36f, 31f, 50f)) < 3f);
            Assert.True(NjordHarbour.IsPlaced, "the site at the spawn is kept");
        }

        [Fact]
        public void The_commands_refuse_bad_arguments_and_unloaded_zones()
        {
            SitedAtSpawn();
            int sites = NjordHarbour.AllHarbours.Count;

            // Placeat gets only two coordinates, then a point far outside the loaded area. Forget
            // is given once with no arguments and once with a word where a number should be.
            string output = TestWorld.Run("njord.harbour.placeat 1 2", "njord.harbour.placeat 5000 30 40",
                "njord.harbour.forget", "njord.harbour.forget 1 2 three");

            Assert.Contains("Usage: njord.harbour.placeat <x> <y> <z>", output);
            Assert.Contains("the zone at (5000.00, 30.00, 40.00) is not loaded here", output);
            // Both forget calls must print the same refusal, one line each.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("Say what to forget")));
            Assert.Equal(sites, NjordHarbour.AllHarbours.Count);
            // Nothing may have been posted at x = 5000 despite the refusal message.
            Assert.DoesNotContain(Harbourmasters(), t => t.transform.position.x > 1000f);
        }

        [Fact]
        public void FindNear_takes_a_beach_in_the_band_with_deep_water_off_it()
        {
            // The player stands close to the beach, so its zone is loaded before sites are
            // evaluated.
            TestWorld.Run("/goto 20 35 0");
            float water = NjordHarbourSite.WaterLevel;

            NjordHarbourSite.Site site = NjordHarbourSite.FindNear(new Vector3(0f, 40f, 0f));

            Assert.True(site.Found);
            Assert.InRange(site.Stand.y, water + 0.4f, water + 3.2f);
            // The slipway sits on the water surface, at y equal to WaterLevel, while its floor is
            // checked below.
            Assert.Equal(water, site.Launch.y);
            ZoneSystem.instance.GetGroundHeight(site.Launch, out float floor);
            Assert.True(floor <= water - 1.8f, $"the slipway's floor {floor} is deep water");

            // With the water at 30, which is the slipway y the place command reports, a stand must
            // be 30.4 to 33.2 high and the ground off it at most 28.2. That gives the notes below:
            // 37.5 is above the window, 30.25 is below it, and at x = 30 the ground off shore at
            // 29 is not deep enough.
            Assert.True(NjordHarbourSite.Evaluate(new Vector3(36f, 0f, -30f), water, out _));
            Assert.False(NjordHarbourSite.Evaluate(new Vector3(10f, 0f, -30f), water, out _));    // 37.5: land too high
            Assert.False(NjordHarbourSite.Evaluate(new Vector3(39f, 0f, -30f), water, out _));    // 30.25: too low
            Assert.False(NjordHarbourSite.Evaluate(new Vector3(30f, 0f, -30f), water, out _));    // 32.5, but 29 off it
            Assert.False(NjordHarbourSite.Evaluate(new Vector3(36f, 0f, 5000f), water, out _));   // not loaded
        }

        [Fact]
        public void Forget_near_a_point_takes_the_sites_within_the_radius_clamped_to_at_least_one_metre()
        {
            SitedAtSpawn();
            // Two extra sites go in at z = 40 and z = 55. The player then returns near the spawn.
            TestWorld.Run("/goto 36 31 40", "njord.harbour.place", "/goto 36 31 55", "njord.harbour.place", "/goto 20 35 0");
            int sites = NjordHarbour.AllHarbours.Count;
            try
            {
                // The sites lie 7 m (z = 40) and 8 m (z = 55) from (36, 31, 47). A radius of 5
                // takes neither, and 7.5 takes only the z = 40 one. The message prints the radius
                // rounded, so 7.5 shows as 8.
                string output = TestWorld.Run("njord.harbour.forget 36 31 47 5", "njord.harbour.forget 36 31 47 7.5");

                Assert.Contains("No harbour site is within 5 m of (36, 31, 47).", output);
                Assert.Contains("1 harbour site(s) within 8 m of (36, 31, 47) forgotten.", output);
                Assert.Equal(sites - 1, NjordHarbour.AllHarbours.Count);
                Assert.DoesNotContain(NjordHarbour.AllHarbours, h => h.Stand.z == 40f);

                // The 0.2 m radius is raised to 1 m. The z = 55 site lies 0.6 m from 55.6, so it
                // is taken, and the point prints rounded to (36, 31, 56).
                output = TestWorld.Run("njord.harbour.forget 36 31 55.6 0.2");

                Assert.Contains("1 harbour site(s) within 1 m of (36, 31, 56) forgotten.", output);
                Assert.Equal(sites - 2, NjordHarbour.AllHarbours.Count);
                Assert.True(NjordHarbour.IsPlaced);
                // Forgetting also rewrites the ledger file, so the forgotten site's row is gone
                // from it.
                Assert.DoesNotContain("36\t31\t55", File.ReadAllText(LedgerPath));
            }
            finally
            {
                // Both extra sites lie 7.5 m from this point, so a 10 m sweep clears whichever of
                // them an assert failure left behind.
                NjordHarbour.RemoveExisting(new Vector3(36f, 31f, 47.5f), 10f);
                TestWorld.Run("/wait 0.1");
            }
        }

        [Fact]
        public void A_later_start_reads_the_ledger_in_both_its_formats()
        {
            SitedAtSpawn();
            // The ledger text is kept whole here so the finally block can put the spawn site back
            // exactly.
            string kept = File.ReadAllText(LedgerPath);
            try
            {
                // The older format uses one line per field: stand, launch, placedby and placedat.
                // Together they give a single site.
                File.WriteAllText(LedgerPath, "stand\t36\t31\t-50\nlaunch\t50\t30\t-50\nplacedby\tOldHand\nplacedat\t2020-01-02T03:04:05Z\n");
                Restart();

                Assert.Single(NjordHarbour.AllHarbours);
                Assert.Equal(new Vector3(36f, 31f, -50f), NjordHarbour.Stand);
                Assert.Equal(new Vector3(50f, 30f, -50f), NjordHarbour.Launch);
                Assert.Equal("OldHand", NjordHarbour.AllHarbours[0].PlacedBy);
                Assert.Equal(2020, NjordHarbour.AllHarbours[0].PlacedAtUtc.Year);

                // In the row format each "harbour" row holds stand xyz, launch xyz, the placer and
                // an optional time. The stray "stand" line does not become the Stand, and the
                // short row and the row with "x" as a coordinate are skipped, which leaves two
                // sites.
                File.WriteAllText(LedgerPath, "stand\t1\t2\t3\n" +
                    "harbour\t36\t31\t-50\t50\t30\t-50\tOldHand\t2020-01-02T03:04:05Z\n" +
                    "harbour\t36\t31\t-20\t50\t30\t-20\tadmin\n" +
                    "harbour\t36\t31\n" +
                    "harbour\tx\t31\t-40\t50\t30\t-40\n");
                Restart();

                Assert.Equal(2, NjordHarbour.AllHarbours.Count);
                // Stand comes from the first valid row, even though the -20 row lies nearer the
                // spawn.
                Assert.Equal(new Vector3(36f, 31f, -50f), NjordHarbour.Stand);
                // The row with no time is still loaded with its placer, and it is the site nearest
                // to (40, 31, -22).
                Assert.Equal("admin", NjordHarbour.FindNearestHarbour(new Vector3(40f, 31f, -22f)).PlacedBy);
            }
            finally
            {
                // The ledger is restored and read again, so later tests see the spawn site as
                // before.
                File.WriteAllText(LedgerPath, kept);
                Restart();
            }
        }

        [Fact]
        public void Her_hover_names_the_shipyard_and_using_her_opens_the_shipwright_panel()
        {
            Trader her = SitedAtSpawn();
            // She faces +x, so 3 m behind her lies on the landward side. The y is then set to the
            // ground there, so the player stands on the terrain.
            Vector3 by = her.transform.position - her.transform.forward * 3f;
            by.y = NjordHost.World.TerrainHeight(by.x, by.z);
            // The invariant culture keeps the dot in the coordinates, so the console can read them
            // in any locale.
            TestWorld.Run(string.Format(CultureInfo.InvariantCulture, "/goto {0} {1} {2}", by.x, by.y, by.z));

            string hover = TestWorld.Run("/look Harbourmaster", "/hover");

            Assert.Contains("Hover name: Harbourmaster", hover);
            // The hover shows her name and an E prompt for the shipyard, in place of a trade
            // prompt.
            Assert.Contains("  Harbourmaster\n  [<color=yellow><b>E</b></color>] the shipyard", hover);
            Assert.DoesNotContain("Trade", hover);

            TestWorld.Run("/use");
            Assert.True(NjordShipwrightPanel.IsOpen);
            // The shipwright panel makes StoreGui report itself visible, while the store's own
            // m_open flag stays false.
            Assert.True(StoreGui.IsVisible());
            Assert.False(StoreGui.instance.m_open, "the vanilla store stays shut");

            // Escape closes the panel, and with it the store's visibility.
            TestWorld.Run("/key Escape", "/wait 0.1");
            Assert.False(NjordShipwrightPanel.IsOpen);
            Assert.False(StoreGui.IsVisible());
        }
    }
}
