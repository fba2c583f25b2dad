using System.Globalization;
using System.IO;
using System.Linq;
using Njord.Core;
using Njord.HUD;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    /// <summary>Sailing: the sail engine, wind, speed caps, helm authority, the helm HUD and the boarding volumes.
    /// Every hull here lies off the coast at x 78, z 140..260, heading +x into open water.</summary>
    public class SailingTests
    {
        static Player Me => Player.m_localPlayer;

        /// <summary>A hull spawned from the player standing in the shallows at (70, z), 8 m off her bow.</summary>
        static Ship Spawn(string prefab, float z)
        {
            TestWorld.Run(TestWorld.Goto(new Vector3(70f, 31f, z)));
            Me.transform.rotation = Quaternion.LookRotation(Vector3.right);
            TestWorld.Run("/spawn " + prefab);
            return UnityEngine.Object.FindObjectsOfType<Ship>().Where(s => s.name.StartsWith(prefab + "("))
                .OrderBy(s => Vector3.Distance(s.transform.position, new Vector3(70f, 30f, z))).First();
        }

        static void TakeHelm(Ship ship) =>
            TestWorld.Run(TestWorld.Goto(ship.transform.position + Vector3.up * 1.5f), "/look rudder", "/use");

        /// <summary>The player swims off to the shallows and the hulls are taken out of the world.</summary>
        static void Clear(float z, params Ship[] ships)
        {
            TestWorld.Run(TestWorld.Goto(new Vector3(70f, 31f, z)), "/wait 0.7");
            foreach (Ship ship in ships.Where(s => s != null))
            {
                ship.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(ship.gameObject);
            }
            TestWorld.Run("/wait 0.1");
        }

        static long Controller(Ship ship) => Njord_ShipControlTracker.GetControllerForShip(ship);

        [Fact]
        public void The_sail_engine_drives_her_ahead_and_astern_and_stop_pushes_nothing()
        {
            Ship ship = Spawn("Karve", 150f);
            try
            {
                TakeHelm(ship);
                TestWorld.Run("/sail back", "/wait 2");
                float astern = ship.GetSpeed();
                Assert.True(astern < -0.4f, $"astern {astern}");
                Assert.True(Njord_Telemetry.SpeedGainPerSecond < 0f, $"gain {Njord_Telemetry.SpeedGainPerSecond}");
                // The game's own sail and oars are zeroed; Njord's force is the only push.
                Assert.Equal(0f, ship.m_sailForceFactor);
                Assert.Equal(0f, ship.m_backwardForce);

                TestWorld.Run("/sail stop", "/wait 1");
                float drift = ship.GetSpeed();
                Assert.True(drift < 0f && drift >= astern, $"drift {drift} after {astern}");

                TestWorld.Run("/sail full", "/wait 2");
                Assert.True(ship.GetSpeed() > 5f, $"full {ship.GetSpeed()}");
            }
            finally { Clear(150f, ship); }
        }

        /// <summary>Wind_AlwaysFull off: the throttle is 1 astern, 0.75 abeam, 0.375 at 110° and nil in the dead
        /// zone past 130°; the wind dial turns to her angle and goes red in the dead zone, and so does the HUD's colour line.</summary>
        [Fact]
        public void The_wind_throttle_falls_off_past_90_degrees_and_the_dead_zone_stops_her()
        {
            TestWorld.Boot();
            NjordConfig.Wind_AlwaysFull.Value = false;
            var speeds = new float[4];
            try
            {
                float[] angles = { 0f, 90f, 110f, 150f };
                for (int i = 0; i < angles.Length; i++)
                {
                    // Her heading is +x; the wind blows at the given angle off her stern.
                    float a = angles[i] * Mathf.Deg2Rad;
                    EnvMan.instance.SetWind(Quaternion.LookRotation(Vector3.right) * new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)), 0.5f);
                    float z = 160f + 20f * i;
                    Ship ship = Spawn("Karve", z);
                    try
                    {
                        TakeHelm(ship);
                        TestWorld.Run("/sail full", "/wait 1");
                        speeds[i] = ship.GetSpeed();
                        Assert.Equal(angles[i], Njord_ShipControlTracker.GetShipWindAngle(ship), 1);
                        Assert.Equal(angles[i], Hud.instance.m_shipWindIconRoot.localRotation.eulerAngles.z, 1);
                        Color dial = Hud.instance.m_shipWindIcon.color;
                        if (i == 0) Assert.Equal(Color.green, dial);
                        if (i == 3) Assert.Equal(new Color(1f, 0.2f, 0.2f, 1f), dial);
                        // The helm HUD's colour line, as the plugin draws it, follows the dial.
                        if (i == 3) Assert.Contains("UI Color:        (1.00, 0.20, 0.20)", StubEngine.DescribeScreen());
                    }
                    finally { Clear(z, ship); }
                }
            }
            finally
            {
                NjordConfig.Wind_AlwaysFull.Value = true;
                EnvMan.instance.SetWind(Vector3.forward, 0.5f);
            }
            Assert.True(speeds[0] > 4f, $"astern wind {speeds[0]}");
            Assert.InRange(speeds[1] / speeds[0], 0.71f, 0.79f);
            Assert.InRange(speeds[2] / speeds[0], 0.34f, 0.41f);
            Assert.InRange(speeds[3], -0.1f, 0.1f);
        }

        [Fact]
        public void Her_speed_is_held_at_the_cap_times_the_tier_and_follows_the_config()
        {
            Ship ship = Spawn("Karve", 240f);
            try
            {
                NjordConfig.MaxSpeed_Karve.Value = 8f;
                NjordShipTier.Set(ship, 2);
                float cap = 8f * NjordShipTier.StatsFor(2).Speed;
                TakeHelm(ship);
                TestWorld.Run("/sail full", "/wait 3");
                // The HUD's speed, read as the engine leaves her each step.
                Assert.Equal(cap, Njord_Telemetry.NjordSpeedCurr, 1);

                NjordConfig.MaxSpeed_Karve.Value = 5f;
                TestWorld.Run("/wait 0.3");
                Assert.Equal(5f * NjordShipTier.StatsFor(2).Speed, Njord_Telemetry.NjordSpeedCurr, 1);
            }
            finally
            {
                NjordConfig.MaxSpeed_Karve.Value = 16.8f;
                Clear(240f, ship);
            }
        }

        [Fact]
        public void GetMaxSpeedForShip_matches_the_hull_name_and_multiplies_tier_and_cargo()
        {
            Ship karve = Spawn("Karve", 140f), drakkar = Spawn("VikingShip_Ashlands", 165f);
            Ship longship = Spawn("VikingShip", 195f), knarr = Spawn("Trailership", 225f);
            try
            {
                Assert.Equal(16.8f, NjordShipSpeed.GetMaxSpeedForShip(karve), 3);
                NjordShipTier.Set(karve, 3);
                Assert.Equal(16.8f * NjordShipTier.StatsFor(3).Speed, NjordShipSpeed.GetMaxSpeedForShip(karve), 3);
                // "VikingShip_Ashlands" is the Drakkar, not the Longship that its name also holds.
                Assert.Equal(NjordConfig.MaxSpeed_Drakkar.Value, NjordShipSpeed.GetMaxSpeedForShip(drakkar), 3);
                Assert.Equal(NjordConfig.MaxSpeed_Longship.Value, NjordShipSpeed.GetMaxSpeedForShip(longship), 3);

                // The Knarr: 900 kg in her hold is halfway from 300 to 1500 kg, so 0.85 of her cap.
                Assert.True(NjordKnarr.IsKnarr(knarr));
                knarr.GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 450);
                TestWorld.Run("/wait 1.1");
                Assert.Equal(NjordConfig.MaxSpeed_Knarr.Value * 0.85f, NjordShipSpeed.GetMaxSpeedForShip(knarr), 2);

                // A hull of a companion mod that is not loaded is not matched: 0, no cap.
                longship.name = "Skuldelev(Clone)";
                Assert.Equal(0f, NjordShipSpeed.GetMaxSpeedForShip(longship));
            }
            finally { Clear(140f, karve, drakkar, longship, knarr); }
        }

        [Fact]
        public void Taking_the_helm_claims_her_letting_go_aboard_keeps_her_and_leaving_the_boat_releases_her()
        {
            Ship ship = Spawn("Karve", 200f);
            try
            {
                TakeHelm(ship);
                Assert.Equal(Me.GetPlayerID(), Controller(ship));
                Assert.Equal(ZDOMan.GetSessionID(), ship.m_nview.GetZDO().GetOwner());

                // Letting go of the helm while still aboard keeps her.
                TestWorld.Run("/key Space", "/wait 0.7");
                Assert.Null(Me.GetDoodadController());
                Assert.Equal(Me.GetPlayerID(), Controller(ship));

                // Off the boat she is kept for half a second, then released.
                TestWorld.Run(TestWorld.Goto(new Vector3(70f, 31f, 200f)), "/wait 0.3");
                Assert.Equal(Me.GetPlayerID(), Controller(ship));
                TestWorld.Run("/wait 0.4");
                Assert.Equal(0L, Controller(ship));
            }
            finally { Clear(200f, ship); }
        }

        [Fact]
        public void The_server_refuses_a_helm_held_by_another_live_player_and_frees_a_leaving_peers_helm()
        {
            const long peerId = 777001L, sailorId = 777002L;
            Ship ship = Spawn("Karve", 220f);
            ZNetPeer peer = ZNet.instance.StandInConnect(peerId, "Ingrid", ship.transform.position);
            GameObject sailor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(70f, 31f, 222f), Quaternion.identity);
            try
            {
                sailor.GetComponent<Player>().SetPlayerID(sailorId, "Ingrid");
                sailor.GetComponent<ZNetView>().GetZDO().SetOwner(peerId);
                ZDOID id = ship.m_nview.GetZDO().m_uid;

                // An authority update is the server's word alone: a peer naming a helmsman is not acted on.
                ZRoutedRpc.instance.StandInReceive(peerId, "Njord_AuthorityUpdate", id, sailorId);
                Assert.Equal(0L, Controller(ship));
                Assert.NotEqual(peerId, ship.m_nview.GetZDO().GetOwner());

                TakeHelm(ship);
                ZRoutedRpc.instance.StandInReceive(peerId, "Njord_RequestControl", id, sailorId);
                Assert.Equal(Me.GetPlayerID(), Controller(ship));

                // Once the local player has left her, the request is granted and the hull goes to that peer.
                TestWorld.Run(TestWorld.Goto(new Vector3(70f, 31f, 220f)), "/wait 0.7");
                ZRoutedRpc.instance.StandInReceive(peerId, "Njord_RequestControl", id, sailorId);
                Assert.Equal(sailorId, Controller(ship));
                Assert.Equal(peerId, ship.m_nview.GetZDO().GetOwner());

                ZNet.instance.Disconnect(peer);
                Assert.Equal(0L, Controller(ship));
            }
            finally
            {
                ZNet.instance.Disconnect(peer);
                sailor.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(sailor);
                Clear(220f, ship);
            }
        }

        /// <summary>With a second, idle hull nearby: the HUD, its gate and the release hint, F7 saved in the config,
        /// the rudder mirrored, dragging saved, and all of it gone once she is released.</summary>
        [Fact]
        public void The_helm_HUD_shows_while_steering_toggles_with_F7_and_goes_with_the_helm()
        {
            Ship idle = Spawn("Karve", 255f), ship = Spawn("Karve", 230f);
            string cfg = Path.Combine(TestWorld.ConfigFolder, "weldevex.njord.cfg");
            try
            {
                TakeHelm(ship);
                TestWorld.Run("/wait 0.8");
                string screen = StubEngine.DescribeScreen();
                Assert.Contains("Vessel: Karve", screen);
                Assert.Contains("Status: Floating ✓   Steering Gate: Open ✓", screen);
                Assert.Contains("Release [E] to leave helm", screen);

                TestWorld.Run("/key F7", "/wait 0.1");
                Assert.DoesNotContain("Vessel:", StubEngine.DescribeScreen());
                Assert.DoesNotContain("Release", StubEngine.DescribeScreen());
                Assert.Contains("HudEnabled = false", File.ReadAllText(cfg));
                TestWorld.Run("/key F7", "/wait 0.1");
                Assert.Contains("Release [E] to leave helm", StubEngine.DescribeScreen());
                Assert.Contains("HudEnabled = true", File.ReadAllText(cfg));

                TestWorld.Run("/steer 1", "/wait 0.3");
                Assert.True(Njord_Telemetry.RudderVanilla > 0.2f);
                Assert.Equal(Njord_Telemetry.RudderVanilla * NjordConfig.SteeringMultiplier.Value, Njord_Telemetry.RudderNjord, 3);
                TestWorld.Run("/steer 0");

                // A drag on the panel moves it and saves where it was let go.
                var from = new Vector2(Plugin.HudPositionX.Value + 10f, Plugin.HudPositionY.Value + 10f);
                var to = from + new Vector2(100f, 50f);
                foreach (var (type, at) in new[] { (EventType.MouseDown, from), (EventType.MouseDrag, to), (EventType.MouseUp, to) })
                {
                    Event.current = new Event { type = type, rawType = type, mousePosition = at };
                    NjordHudManager.OnGUI();
                }
                Assert.Equal(to.x - 10f, Plugin.HudPositionX.Value);
                Assert.Contains($"HudPositionY = {(to.y - 10f).ToString(CultureInfo.InvariantCulture)}", File.ReadAllText(cfg));

                TestWorld.Run(TestWorld.Goto(new Vector3(70f, 31f, 230f)), "/wait 0.7");
                Assert.DoesNotContain("Vessel:", StubEngine.DescribeScreen());
                Assert.DoesNotContain("Release", StubEngine.DescribeScreen());
            }
            finally
            {
                Plugin.HudEnabledByUser.Value = true;
                Clear(230f, idle, ship);
            }
        }

        [Fact]
        public void Only_the_first_enter_and_last_exit_of_her_volumes_reach_the_ship_while_each_is_counted()
        {
            Ship ship = Spawn("Karve", 175f);
            try
            {
                // Amidships both boarding volumes hold the player, at the bow only the fore one.
                TestWorld.Run("/goto 78 31 175", "/wait 0.2");
                Assert.Equal(2, Me.InNumShipVolumes);
                Assert.True(ship.IsPlayerInBoat(Me));
                TestWorld.Run("/goto 82 31 175", "/wait 0.2");
                Assert.Equal(1, Me.InNumShipVolumes);
                Assert.True(ship.IsPlayerInBoat(Me));
                TestWorld.Run("/goto 90 31 175", "/wait 0.2");
                Assert.Equal(0, Me.InNumShipVolumes);
                Assert.False(ship.IsPlayerInBoat(Me));
            }
            finally { Clear(175f, ship); }
        }

        [Fact]
        public void A_snap_to_ground_first_builds_the_queued_heightmap_under_it()
        {
            // Far out, the zone loads as the player gets there and its heightmap is queued for the next frame.
            TestWorld.Run("/goto 3000 31 200");
            Heightmap map = Heightmap.FindHeightmap(new Vector3(3000f, 0f, 200f));
            Assert.True(map.HaveQueuedRebuild());
            var marker = new GameObject("SailingSnapMarker");
            try
            {
                marker.transform.position = new Vector3(3000f, 100f, 200f);
                marker.AddComponent<SnapToGround>();
                TestWorld.Run("/wait 0.01");
                Assert.Equal(StubEngine.TerrainHeight(3000f, 200f), marker.transform.position.y, 3);
            }
            finally
            {
                UnityEngine.Object.Destroy(marker);
                TestWorld.Run("/goto 70 31 200", "/wait 0.1");
            }
        }
    }
}
