using System.Linq;
using Njord.Core;
using NjordHost;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    // The capsize watch and the boat upkeep, run on this class's coast band: z between -460 and -340, at sea.
    public class CapsizeUpkeepTests
    {
        private static string Over => NjordText.L("njord_capsize_over");
        private static string Righted => NjordText.L("njord_capsize_righted");

        private static int Count(string output, string part) => output.Split('\n').Count(l => l.Contains(part));

        // A Karve spawned 8 m off the player, facing the sea at (70, 30, z); the player looks at her.
        private static Ship Karve(float z)
        {
            TestWorld.Run($"/goto 70 30 {z}");
            World.Player.transform.rotation = Quaternion.LookRotation(Vector3.right);
            TestWorld.Run("/spawn Karve", "/look Karve");
            return World.Player.GetHoverObject().GetComponent<Ship>();
        }

        private static void Sink(Ship ship)
        {
            TestWorld.Remove(ship);
        }

        private static float Health(Ship ship) => ship.GetComponent<WearNTear>().GetHealth();

        [Fact]
        public void A_capsized_hull_is_announced_then_righted()
        {
            Ship ship = Karve(-400f);
            try
            {
                string output = TestWorld.Run("/roll 170", "/wait 5");
                Assert.Equal(1, Count(output, Over));
                Assert.Equal(1, Count(output, Righted));
                Assert.True(ship.transform.up.y > 0.95f, $"up {ship.transform.up.y}");
            }
            finally { Sink(ship); }
        }

        [Fact]
        public void A_damaged_hull_near_the_player_is_brought_back_to_full_health()
        {
            Ship ship = Karve(-370f);
            float interval = NjordConfig.BoatRepair_Interval.Value;
            NjordConfig.BoatRepair_Interval.Value = 5f;
            // A pass or a world sweep already under way would mend her before the first look.
            NjordBoatUpkeep.Reset();
            try
            {
                TestWorld.Run("/damage 200");
                Assert.Equal(300f, Health(ship));
                TestWorld.Run("/wait 5.5");
                Assert.Equal(500f, Health(ship));
            }
            finally
            {
                NjordConfig.BoatRepair_Interval.Value = interval;
                Sink(ship);
            }
        }

        [Fact]
        public void Switched_off_in_the_config_a_hull_is_neither_righted_nor_repaired()
        {
            Ship ship = Karve(-430f);
            float interval = NjordConfig.BoatRepair_Interval.Value;
            NjordConfig.Capsize_AutoRight.Value = false;
            NjordConfig.BoatRepair_Enable.Value = false;
            NjordConfig.BoatRepair_Interval.Value = 5f;
            try
            {
                string output = TestWorld.Run("/roll 170", "/damage 200", "/wait 6");
                Assert.DoesNotContain(Over, output);
                Assert.True(ship.transform.up.y < -0.9f, $"up {ship.transform.up.y}");
                Assert.Equal(300f, Health(ship));
            }
            finally
            {
                Sink(ship);
                NjordConfig.Capsize_AutoRight.Value = true;
                NjordConfig.BoatRepair_Enable.Value = true;
                NjordConfig.BoatRepair_Interval.Value = interval;
            }
        }

        // Held in each pose (kinematic), well inside the 3.5 s warning: 80° (up 0.17) is not down, 100° (up -0.17)
        // is; back at 70° (up 0.34) she is in the gap and keeps her watch; only upright ends it.
        [Fact]
        public void A_hull_is_down_below_0_15_and_up_again_only_at_0_5()
        {
            Ship ship = Karve(-460f);
            ship.GetComponent<Rigidbody>().isKinematic = true;
            try
            {
                Assert.Equal(0, Count(TestWorld.Run("/roll 80", "/wait 1"), Over));
                Assert.Equal(1, Count(TestWorld.Run("/roll 20", "/wait 0.6"), Over));
                Assert.Equal(0, Count(TestWorld.Run("/roll -30", "/wait 0.6", "/roll 30", "/wait 0.6"), Over));
                Assert.Equal(1, Count(TestWorld.Run("/roll -100", "/wait 0.6", "/roll 100", "/wait 0.6"), Over));
            }
            finally { Sink(ship); }
        }

        // Righted on the frame the order comes: level on her heading (from her forward axis, or from her right axis
        // when she stands on her bow), 0.75 m higher, still, her sail stopped.
        [Fact]
        public void Righting_sets_her_level_on_her_heading_lifted_and_stopped()
        {
            Ship ship = Karve(-345f);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            body.isKinematic = true;
            try
            {
                Vector3 heading = ship.transform.forward;
                ship.Forward();
                Quaternion pitched = Quaternion.AngleAxis(-20f, ship.transform.right) * ship.transform.rotation;
                Quaternion[] poses =
                {
                    Quaternion.AngleAxis(170f, pitched * Vector3.forward) * pitched,
                    Quaternion.LookRotation(Vector3.up, -heading),
                };
                foreach (Quaternion pose in poses)
                {
                    ship.transform.rotation = pose;
                    Vector3 before = ship.transform.position;
                    for (int i = 0; i < 360 && ship.transform.up.y < 0.15f; i++) World.Frame();

                    Assert.True(Vector3.Angle(ship.transform.up, Vector3.up) < 0.1f);
                    Assert.True(Vector3.Angle(ship.transform.forward, heading) < 0.1f);
                    Assert.True(Vector3.Distance(ship.transform.position, before + Vector3.up * 0.75f) < 0.001f);
                    Assert.Equal(Vector3.zero, body.linearVelocity);
                    Assert.Equal(Vector3.zero, body.angularVelocity);
                    Assert.Equal(Ship.Speed.Stop, ship.GetSpeedSetting());
                    Assert.Equal(ship.transform.position, ship.GetComponent<ZNetView>().GetZDO().GetPosition());
                }
            }
            finally { Sink(ship); }
        }

        // Full health is the prefab's 500 x (1 + world level 2 x 0.5) x tier 3's health 1.6 (the default roster).
        [Fact]
        public void Full_health_is_base_times_the_world_level_times_the_tier_factor()
        {
            Ship ship = Karve(-385f);
            float interval = NjordConfig.BoatRepair_Interval.Value;
            int level = Game.m_worldLevel;
            float perLevel = Game.instance.m_worldLevelPieceHPMultiplier;
            NjordConfig.BoatRepair_Interval.Value = 5f;
            Game.m_worldLevel = 2;
            Game.instance.m_worldLevelPieceHPMultiplier = 0.5f;
            try
            {
                NjordShipTier.Set(ship, 3);
                TestWorld.Run("/damage 200", "/wait 5.5");
                Assert.Equal(1600f, Health(ship), 2);
            }
            finally
            {
                Game.m_worldLevel = level;
                Game.instance.m_worldLevelPieceHPMultiplier = perLevel;
                NjordConfig.BoatRepair_Interval.Value = interval;
                Sink(ship);
            }
        }
    }
}
