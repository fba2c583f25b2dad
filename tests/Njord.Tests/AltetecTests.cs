/*
 * Tests the Altetec export by driving a booted test world and polling the JSON files it writes
 * under the config folder's Njord directory until the expected rows appear. AltetecOn wraps each
 * test that needs the export running, and AsPlayer swaps in a fresh player id so that player's
 * rows start empty. The tests steer a spawned Karve, end and restart a session by calling the ZNet
 * hooks directly, call Submit and the writer with fixed numbers, and append malformed lines to the
 * TSV state files before reading them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Njord.Core;
using Njord.Patches;
using Xunit;

namespace Njord.Tests
{
    public class AltetecTests
    {
        /// <summary>Altetec_Enable on and Altetec_WriteInterval at 5 for one test; the old values come back after.</summary>
        private sealed class AltetecOn : IDisposable
        {
            /// <summary>
            /// Saved in the constructor before they are overwritten; Dispose puts them back, so a
            /// failing test cannot leave the export switched on for later tests.
            /// </summary>
            private readonly bool _enable;
            private readonly float _interval;

            public AltetecOn()
            {
                // Boot runs first, so the values saved below are the booted world's config.
                TestWorld.Boot();
                _enable = NjordConfig.Altetec_Enable.Value;
                _interval = NjordConfig.Altetec_WriteInterval.Value;
                NjordConfig.Altetec_Enable.Value = true;
                // A short 5 s interval keeps writes coming often while Await steps the world one
                // second at a time.
                NjordConfig.Altetec_WriteInterval.Value = 5f;
            }

            public void Dispose()
            {
                NjordConfig.Altetec_Enable.Value = _enable;
                NjordConfig.Altetec_WriteInterval.Value = _interval;
            }
        }

        private static string PathOf(string file) => Path.Combine(TestWorld.ConfigFolder, "Njord", file);

        /// <summary>Steps the world a second at a time (the write loop may still sit in a longer wait) until the
        /// export file parses and <paramref name="ready"/> holds; fails after <paramref name="seconds"/>.</summary>
        private static JsonElement Await(string file, Func<JsonElement, bool> ready, int seconds = 70)
        {
            // t counts the seconds already waited. The file is checked before each wait, so a file
            // that is already ready returns at once with no step.
            for (int t = 0; ; t++)
            {
                if (File.Exists(PathOf(file)))
                {
                    // The whole file is parsed again on every pass. A file that parses but fails
                    // ready costs one more second.
                    JsonElement doc = JsonDocument.Parse(File.ReadAllText(PathOf(file))).RootElement;
                    if (ready(doc)) return doc;
                }
                // This fails once t reaches seconds. With the default 70 that means 71 checks and
                // 70 waits. The message includes the file's last text, or "(none)" if it never
                // appeared.
                Assert.True(t < seconds, file + " never showed what was awaited:\n" + (File.Exists(PathOf(file)) ? File.ReadAllText(PathOf(file)) : "(none)"));
                TestWorld.Run("/wait 1");
            }
        }

        /// <summary>
        /// Gives null when the collection is not an object, for example a world_boats that is still
        /// null, or when the key is absent. GetProperty throws if the collection property itself is
        /// missing.
        /// </summary>
        private static JsonElement? Entry(JsonElement doc, string collection, string key) =>
            doc.GetProperty(collection).ValueKind == JsonValueKind.Object && doc.GetProperty(collection).TryGetProperty(key, out var e) ? e : (JsonElement?)null;

        /// <summary>Becomes another person for the test, so his rows start empty; the first player comes back after.</summary>
        private static void AsPlayer(long id, string name, Action body)
        {
            // The id and name are read before the switch so the finally block can restore them.
            Player me = NjordHost.World.Player;
            long oldId = me.GetPlayerID();
            string oldName = me.GetPlayerName();
            TestWorld.Run($"/player {id} {name}");
            // The finally block switches back even when an assertion inside body throws.
            try { body(); }
            finally { TestWorld.Run($"/player {oldId} {oldName}"); }
        }

        [Fact]
        public void Steering_a_Karve_sets_her_speed_record_and_the_helmsmans_rows()
        {
            using (new AltetecOn())
                AsPlayer(7301, "Sigrid", () =>
                {
                    Ship ship = ShipNameTests.SpawnKarve(-580f);
                    // The cap is read before sailing, because the speed record is expected to land
                    // near it.
                    float cap = NjordShipSpeed.GetMaxSpeedForShip(ship);
                    try
                    {
                        ShipNameTests.StandAtHelm(ship);
                        // The test takes the helm, sails full for 20 s, stops, and presses Space
                        // to leave the helm.
                        TestWorld.Run("/use", "/sail full", "/wait 20", "/sail stop", "/key Space");

                        // The wait is for Sigrid as helmsman, not just for the entry, because an
                        // earlier Karve record may name someone else.
                        JsonElement boats = Await("altetec_boats.json", d => Entry(d, "speed_records", "Karve")?.GetProperty("helmsman").ToString() == "Sigrid");
                        JsonElement karve = boats.GetProperty("speed_records").GetProperty("Karve");
                        // With a cap of 10 the accepted range is 9 to 10.01, which is 90% of the
                        // cap up to the cap plus rounding.
                        Assert.InRange(karve.GetProperty("top_speed").GetSingle(), cap * 0.9f, cap + 0.01f);
                        // The cap must match to two decimal places.
                        Assert.Equal(cap, karve.GetProperty("cap_in_effect").GetSingle(), 2);
                        Assert.True(karve.GetProperty("samples_recorded").GetInt64() > 0);

                        JsonElement sailor = Await("altetec_sailors.json", d => Entry(d, "sailors", "7301") != null)
                            .GetProperty("sailors").GetProperty("7301");
                        Assert.Equal("Sigrid", sailor.GetProperty("name").GetString());
                        Assert.True(sailor.GetProperty("distance_sailed_meters").GetDouble() > 100.0);
                        // At least 15 s of the 20 s at full sail must count as helm time.
                        Assert.True(sailor.GetProperty("helm_seconds").GetDouble() >= 15.0);
                        Assert.Equal(1, sailor.GetProperty("distinct_hulls_helmed").GetInt32());

                        // Hull bests are keyed by player id and prefab joined by a colon.
                        JsonElement best = Await("altetec_hull_bests.json", d => Entry(d, "hull_bests", "7301:Karve") != null)
                            .GetProperty("hull_bests").GetProperty("7301:Karve");
                        Assert.InRange(best.GetProperty("personal_best_speed").GetSingle(), cap * 0.9f, cap + 0.01f);
                    }
                    finally { ZNetScene.instance.Destroy(ship.gameObject); }
                });
        }

        [Fact]
        public void The_census_counts_the_hulls_30_s_after_the_session_starts()
        {
            using (new AltetecOn())
            {
                Ship ship = ShipNameTests.SpawnKarve(-620f);
                try
                {
                    // A session ends and starts again as ZNet's OnDestroy and Awake run it.
                    Njord_ZNet_OnDestroy_Altetec.Prefix();
                    Njord_ZNet_Awake_Altetec.Postfix();
                    // After only 0.1 s the census has not run yet, so world_boats is still null.
                    TestWorld.Run("/wait 0.1");
                    Assert.Equal(JsonValueKind.Null, Await("altetec_boats.json", d => true).GetProperty("world_boats").ValueKind);

                    TestWorld.Run("/wait 30");
                    // The 30 s wait passes the census delay, so only 10 more seconds are allowed
                    // here.
                    JsonElement census = Await("altetec_boats.json", d => d.GetProperty("world_boats").ValueKind == JsonValueKind.Object, 10)
                        .GetProperty("world_boats");
                    Assert.True(census.GetProperty("by_prefab").GetProperty("Karve").GetInt32() >= 1);
                    // The total may exceed the Karve count because other hulls can exist in the
                    // world.
                    Assert.True(census.GetProperty("total").GetInt32() >= census.GetProperty("by_prefab").GetProperty("Karve").GetInt32());
                }
                finally { ZNetScene.instance.Destroy(ship.gameObject); }
            }
        }

        [Fact]
        public void A_wreck_and_a_christening_are_counted_for_her_helmsman()
        {
            using (new AltetecOn())
                AsPlayer(7302, "Ragna", () =>
                {
                    Ship ship = ShipNameTests.SpawnKarve(-640f);
                    ShipNameTests.StandAtHelm(ship);
                    // Ragna takes the helm and leaves it, names the boat Ormen at the rudder (the
                    // christening), then looks at the Karve and deals enough damage to destroy
                    // her.
                    TestWorld.Run("/use", "/key Space", "/wait 0.5", "/look rudder", "/use alt", "/type Ormen", "/look Karve", "/damage 100000");
                    // Unity's equality reports a destroyed object as null.
                    Assert.True(ship == null);

                    JsonElement wrecks = Await("altetec_wrecks.json", d => Entry(d, "wrecks", "7302")?.GetProperty("boats_wrecked").GetInt32() == 1);
                    Assert.Equal(1, wrecks.GetProperty("wrecks").GetProperty("7302").GetProperty("boats_christened").GetInt32());
                    Assert.True(wrecks.GetProperty("totals").GetProperty("boats_wrecked_attributed").GetInt32() >= 1);
                });
        }

        [Fact]
        public void Submit_moves_the_record_only_for_a_better_speed_but_counts_every_sample()
        {
            using (new AltetecOn())
            {
                // The "(Clone)" suffix is dropped, so both calls land on Test_Snekkja. observed is
                // 5+3=8 and recorded is 4+2=6. The slower 8 does not replace 10, so Astrid, cap 12
                // and tier 2 stay.
                NjordAltetecExport.Submit("Test_Snekkja(Clone)", 10f, true, 12f, 2, "Astrid", 5, 4);
                NjordAltetecExport.Submit("Test_Snekkja", 8f, true, 9f, 1, "Bjorn", 3, 2);
                JsonElement r = Await("altetec_boats.json", d => Entry(d, "speed_records", "Test_Snekkja")?.GetProperty("samples_observed").GetInt32() == 8)
                    .GetProperty("speed_records").GetProperty("Test_Snekkja");
                Assert.Equal((10f, 12f, 2, "Astrid", 6), (r.GetProperty("top_speed").GetSingle(), r.GetProperty("cap_in_effect").GetSingle(),
                    r.GetProperty("tier").GetInt32(), r.GetProperty("helmsman").GetString(), r.GetProperty("samples_recorded").GetInt32()));

                // A better speed brings its own cap (none), tier and helmsman with it.
                NjordAltetecExport.Submit("Test_Snekkja", 11f, false, 0f, 3, "Bjorn", 1, 1);
                // 11 beats 10, so the record takes this call's missing cap (written as null), tier
                // 3 and Bjorn. observed becomes 9 and recorded becomes 7.
                r = Await("altetec_boats.json", d => Entry(d, "speed_records", "Test_Snekkja")?.GetProperty("samples_observed").GetInt32() == 9)
                    .GetProperty("speed_records").GetProperty("Test_Snekkja");
                Assert.Equal((11f, JsonValueKind.Null, 3, "Bjorn", 7), (r.GetProperty("top_speed").GetSingle(), r.GetProperty("cap_in_effect").ValueKind,
                    r.GetProperty("tier").GetInt32(), r.GetProperty("helmsman").GetString(), r.GetProperty("samples_recorded").GetInt32()));
            }
        }

        [Fact]
        public void The_writer_splits_rows_into_parts_past_the_budget_and_ranks_three_leaders()
        {
            TestWorld.Boot();
            // Each row is about 102 wide, so a budget of 210 fits two rows per part and six rows
            // make three parts.
            var rows = Enumerable.Range(1, 6).Select(i => new NjordAltetecWriter.Row("r" + i)
                .Add("note", "\"" + new string('n', 80) + "\"")).ToList();   // 102 wide each
            // From the values 1, 5, 3 and 4 only the top three are kept, highest first: p5, p4,
            // p3.
            var leaders = NjordAltetecWriter.BuildLeaders(new Dictionary<string, List<NjordAltetecWriter.LeaderEntry>>
            {
                ["score"] = new[] { 1, 5, 3, 4 }.Select(v => new NjordAltetecWriter.LeaderEntry { Name = "p" + v, PlayerId = v, Value = v }).ToList()
            });
            // The last argument, 210, is the size budget that forces the split.
            NjordAltetecWriter.WriteParts("test_split", "things", rows, leaders, null, 210);

            string[] files = { "test_split.json", "test_split_2.json", "test_split_3.json" };
            var parts = files.Select(f => JsonDocument.Parse(File.ReadAllText(PathOf(f))).RootElement).ToList();
            // Every part states the total part count, 3.
            Assert.All(parts, p => Assert.Equal(3, p.GetProperty("part_of").GetInt32()));
            // The second part holds the middle pair of rows.
            Assert.Equal(new[] { "r3", "r4" }, parts[1].GetProperty("things").EnumerateObject().Select(p => p.Name));
            Assert.Equal(new[] { "p5", "p4", "p3" }, parts[0].GetProperty("things_leaders").GetProperty("score").EnumerateArray()
                .Select(e => e.GetProperty("name").GetString()));

            // Fewer rows: one file, and the stale parts are swept away.
            NjordAltetecWriter.WriteParts("test_split", "things", rows.Take(2).ToList(), leaders, null, 210);
            // Two rows fit in one file, so part_of drops to 1.
            Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(PathOf(files[0]))).RootElement.GetProperty("part_of").GetInt32());
            Assert.False(File.Exists(PathOf(files[1])) || File.Exists(PathOf(files[2])));
        }

        [Fact]
        public void The_state_files_are_read_back_at_the_next_start_skipping_a_malformed_line()
        {
            using (new AltetecOn())
            {
                // The speed record and the sailor row exist in memory before the session ends.
                NjordAltetecExport.Submit("Test_Faering", 7.5f, true, 9f, 2, "Gudrun", 3, 3);
                NjordSailorStats.SubmitSailing(7303, "Gudrun", "Test_Faering", 120.0, 30.0, 7.5f, true, 9f, 2);

                Njord_ZNet_OnDestroy_Altetec.Prefix();   // the session ends: flushed and cleared
                // The appended speed-record line has "fast" where a number belongs.
                File.AppendAllText(PathOf("njord_speed_records.tsv"), "Test_Bad\tfast\t\t\t\t1\t1\n");
                // One S line has a non-numeric id. One H line names player 7399, who has no S
                // line.
                File.AppendAllText(PathOf("njord_sailors.tsv"), "S\tnot-an-id\tBad\t1\t1\t0\t0\t\t\nH\t7399\tKarve\t5\t\t\t1\t1\t1\n");
                // Awake reads the state files back. The valid rows survive and the bad lines are
                // skipped.
                Njord_ZNet_Awake_Altetec.Postfix();
                TestWorld.Run("/wait 0.1");

                string boats = File.ReadAllText(PathOf("altetec_boats.json"));
                JsonElement r = JsonDocument.Parse(boats).RootElement.GetProperty("speed_records").GetProperty("Test_Faering");
                Assert.Equal((7.5f, 9f, "Gudrun"), (r.GetProperty("top_speed").GetSingle(), r.GetProperty("cap_in_effect").GetSingle(), r.GetProperty("helmsman").GetString()));
                Assert.DoesNotContain("Test_Bad", boats);

                JsonElement sailors = JsonDocument.Parse(File.ReadAllText(PathOf("altetec_sailors.json"))).RootElement.GetProperty("sailors");
                Assert.Equal(120.0, sailors.GetProperty("7303").GetProperty("distance_sailed_meters").GetDouble());
                // The H line alone does not create a sailor entry for 7399.
                Assert.False(sailors.TryGetProperty("7399", out _));
                Assert.DoesNotContain("Bad", File.ReadAllText(PathOf("altetec_sailors.json")));
            }
        }
    }
}
