/*
 * Tests the rune sprites the VFX spawns: the burst when the helm is taken, the trail behind a ship
 * under sail, the test trail's fade and pooling, and the orientation command. Each test drives the
 * world through TestWorld.Run commands, then finds runes by their GameObject name. Runes sees only
 * active objects, while AllRunes passes true and also counts inactive ones held in the pool. Each
 * test works at its own z so it won't see another test's runes, and any config value a test
 * changes is put back in its finally block.
 */
using System.Linq;
using Njord.Core;
using NjordHost;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    // The rune VFX, run on this class's coast band: z between 340 and 460.
    public class RuneVfxTests
    {
        // The live runes within r metres of a point.
        private static SpriteRenderer[] Runes(Vector3 near, float r) =>
            UnityEngine.Object.FindObjectsOfType<SpriteRenderer>()
                .Where(s => s.gameObject.name == "NjordRune" && Vector3.Distance(s.transform.position, near) < r).ToArray();

        // A Karve spawned off the player at (60, 31, z) facing the sea (+x), the player at her helm (a
        // physics step later, when the sail engine has seen him take it).
        private static Ship KarveAtHelm(float z)
        {
            TestWorld.Run(TestWorld.Goto(new Vector3(60f, 31f, z)));
            // Facing +x puts the spawned hull seaward of the player, where the lookup below
            // expects her.
            World.Player.transform.rotation = Quaternion.LookRotation(Vector3.right);
            TestWorld.Run("/spawn Karve", "/wait 0.5");
            // Takes the hull nearest a point 8 m along +x from the player, so an older ship
            // elsewhere in the band isn't picked.
            Ship ship = UnityEngine.Object.FindObjectsOfType<Ship>().OrderBy(s => Vector3.Distance(s.transform.position, new Vector3(68f, 30f, z))).First();
            // Stands a metre forward of and above the helm, looks at the rudder and uses it; the
            // closing 0.1 s wait is the physics step that lets the sail engine see the helm taken.
            TestWorld.Run(TestWorld.Goto(ship.m_shipControlls.transform.position + ship.transform.forward + Vector3.up), "/wait 1", "/look rudder", "/use", "/wait 0.1");
            return ship;
        }

        private static void Sink(Ship ship)
        {
            // Space lets go of the helm before the hull is removed.
            TestWorld.Run("/key Space");
            TestWorld.Remove(ship);
        }

        [Fact]
        public void A_ship_under_sail_leaves_runes_behind_her_and_stopping_pauses_them()
        {
            TestWorld.Boot();
            Color color = NjordConfig.VFX_Color.Value;
            // A distinctive colour, so the trail check below proves that runes take their colour
            // from the config.
            NjordConfig.VFX_Color.Value = new Color(1f, 0.2f, 0.1f, 1f);
            Ship ship = null;
            try
            {
                ship = KarveAtHelm(380f);
                // Taking the helm: a burst of eight runes above the helm.
                Assert.Equal(8, Runes(ship.m_shipControlls.transform.position + Vector3.up * 1.2f, 1.5f).Length);

                // Three seconds at full sail gives the trail time to build.
                TestWorld.Run("/sail full", "/wait 3");
                // The helm marks the stern. She heads +x, so trail runes must lie more than a
                // metre further along -x.
                Vector3 stern = ship.m_shipControlls.transform.position;
                var trail = Runes(stern, 40f).Where(r => r.transform.position.x < stern.x - 1f).ToArray();
                Assert.True(trail.Length >= 10, $"{trail.Length} runes behind her");
                // 378.5..381.5 is 380 ± 1.5, so the trail keeps to her straight course along z.
                Assert.All(trail, r => Assert.InRange(r.transform.position.z, 378.5f, 381.5f));
                // Only rgb is compared, because alpha drops as a rune fades.
                Assert.All(trail, r => Assert.Equal(new Color(1f, 0.2f, 0.1f), new Color(r.color.r, r.color.g, r.color.b)));

                TestWorld.Run("/sail stop", "/wait 3");
                // She still has speed, so the empty result below shows emission follows the sail
                // setting, not motion.
                Assert.True(ship.GetSpeed() > 0.5f);   // still drifting
                Assert.Empty(Runes(ship.transform.position, 40f));
            }
            finally
            {
                NjordConfig.VFX_Color.Value = color;
                Sink(ship);
            }
        }

        [Fact]
        public void With_VFX_off_a_ship_under_sail_and_the_test_trail_spawn_nothing()
        {
            TestWorld.Boot();
            // Restored to true in finally, because the other tests here expect the VFX on.
            NjordConfig.VFX_Enable.Value = false;
            Ship ship = null;
            try
            {
                ship = KarveAtHelm(450f);
                // njord.testtrail spawns eight runes when the VFX is on; here it must add nothing
                // either.
                TestWorld.Run("/sail full", "/wait 2", "njord.testtrail");
                Assert.Empty(Runes(ship.transform.position, 40f));
            }
            finally
            {
                NjordConfig.VFX_Enable.Value = true;
                Sink(ship);
            }
        }

        [Fact]
        public void The_dump_lists_a_ship_emitter_until_the_ship_is_destroyed()
        {
            Ship ship = KarveAtHelm(360f);
            try
            {
                // A short run under sail, then stop, leaves her with a rune emitter child.
                TestWorld.Run("/sail full", "/wait 1", "/sail stop");
                // Single throws unless exactly one child is named with this prefix.
                string emitter = ship.GetComponentsInChildren<Transform>().Select(t => t.name).Single(n => n.StartsWith("NjordRuneEmitter_"));
                NjordConfig.Debug_Enable.Value = true;
                string before = TestWorld.Run("njord.dumpvfx");
                Assert.Contains("[TopLeft] Njord: VFX dump written to log.", before);
                Assert.Contains("go=" + emitter, before);

                // The ship is set to null after sinking, so the finally block doesn't remove her a
                // second time.
                Sink(ship);
                ship = null;
                string after = TestWorld.Run("njord.dumpvfx");
                Assert.DoesNotContain(emitter, after);
                // Exactly one emitter fewer: the destroyed ship's emitter and nothing else.
                Assert.Equal(Count(before) - 1, Count(after));
                // No line in the dump may print a null value.
                Assert.DoesNotContain(": null", after);
            }
            finally
            {
                NjordConfig.Debug_Enable.Value = false;
                Sink(ship);
            }
        }

        /// <summary>
        /// Reads the first line holding "Emitters: count=" and parses the number after it, up to
        /// the next space. For example, "Emitters: count=3 ..." gives 3. Throws if no such line
        /// exists.
        /// </summary>
        private static int Count(string dump) =>
            int.Parse(dump.Split('\n').First(l => l.Contains("Emitters: count=")).Split("count=")[1].Split(' ')[0]);

        // The player at (20, 36, z) facing the sea (+x), with no rune of an earlier step still alive.
        private static Vector3 OnTheBeach(float z)
        {
            TestWorld.Run(TestWorld.Goto(new Vector3(20f, 36f, z)));
            World.Player.transform.rotation = Quaternion.LookRotation(Vector3.right);
            // Three seconds is longer than a test-trail rune lives (the fade test sees them
            // inactive by 2.55 s), so no earlier rune is counted.
            TestWorld.Run("/wait 3");
            // Returns the position the player actually ends up at, which the rune searches then
            // use.
            return World.Player.transform.position;
        }

        private static int AllRunes() => UnityEngine.Object.FindObjectsOfType<SpriteRenderer>(true).Count(s => s.gameObject.name == "NjordRune");

        [Fact]
        public void The_test_trail_runes_fade_and_shrink_then_go_back_to_the_pool_and_are_reused()
        {
            Vector3 at = OnTheBeach(420f);
            TestWorld.Run("njord.testtrail");
            var runes = Runes(at, 7f);
            // One test trail is eight runes.
            Assert.Equal(8, runes.Length);
            Assert.All(runes, r => Assert.True(r.transform.position.x < at.x - 0.9f));   // behind the player

            TestWorld.Run("/wait 1.25");
            // At 1.25 s the runes are part-faded and part-shrunk: alpha 0.4..0.6 and scale
            // 0.45..0.6.
            Assert.All(runes, r => Assert.InRange(r.color.a, 0.4f, 0.6f));
            Assert.All(runes, r => Assert.InRange(r.transform.localScale.x, 0.45f, 0.6f));

            TestWorld.Run("/wait 1.3");
            // By 2.55 s every rune has been deactivated, not destroyed.
            Assert.All(runes, r => Assert.False(r.gameObject.activeInHierarchy));

            // Counts active and pooled runes together. A second trail that leaves this total
            // unchanged reused the eight pooled runes.
            int pooled = AllRunes();
            TestWorld.Run("njord.testtrail");
            Assert.Equal(8, Runes(at, 7f).Length);
            Assert.Equal(pooled, AllRunes());
        }

        [Fact]
        public void The_orientation_command_sets_how_runes_stand_and_answers_bad_input()
        {
            Vector3 at = OnTheBeach(440f);
            try
            {
                Assert.Contains("Njord: set VFX spawn orientation -> upright", TestWorld.Run("njord.vfx.orientation upright"));
                TestWorld.Run("njord.testtrail");
                // Upright runes have their up axis pointing almost straight up.
                Assert.Equal(8, Runes(at, 7f).Count(r => r.transform.up.y > 0.99f));

                Assert.Contains("Unknown orientation", TestWorld.Run("njord.vfx.orientation sideways"));
                // With no argument, the command answers with its usage.
                Assert.Contains("Usage: njord.vfx.orientation", TestWorld.Run("njord.vfx.orientation"));
            }
            finally
            {
                // Puts back the flat orientation, then waits three seconds so the upright runes
                // are gone before the count below.
                TestWorld.Run("njord.vfx.orientation flat", "/wait 3");
            }
            TestWorld.Run("njord.testtrail");
            // Flat runes lie with their up axis horizontal.
            Assert.Equal(8, Runes(at, 7f).Count(r => Mathf.Abs(r.transform.up.y) < 0.01f));
        }
    }
}
