/*
 * Tick takes the frame's delta time and does nothing unless repair is enabled and this peer is the
 * server. The first tick in a new ZNetScene rebuilds the table of repairable hull prefabs and
 * their base health. Each interval it repairs the hulls near every player at once and, if no world
 * sweep is running, starts one. RunSweep then carries that sweep forward a slice at a time on
 * every tick. Both passes end in RepairBoat, which works out the hull's full health and either
 * asks the owning client to repair or writes the health itself.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Njord.Core
{
    // Keeps ship hulls whole. The server tops each damaged hull back up to its
    // maximum health in two passes:
    //
    //   Near players - each interval, the hulls within a radius of every
    //                  player.
    //
    //   Full - each interval a cursor walks every hull on the server, one
    //          prefab at a time and two milliseconds a frame, so a fleet
    //          never drags.
    public static class NjordBoatUpkeep
    {
        /// <summary>
        /// The scene the tables were built from. A different ZNetScene instance makes Tick call
        /// Initialize again.
        /// </summary>
        private static ZNetScene _scene;
        private static float _timer;
        /// <summary>
        /// _sweepActive marks a world sweep in progress. _sweepPrefab indexes _prefabs, and
        /// _sweepIndex is the iterator's cursor inside that prefab.
        /// </summary>
        private static bool _sweepActive;
        private static int _sweepPrefab;
        private static int _sweepIndex;

        private const float FrameBudgetMs = 2f;
        /// <summary>
        /// Health within 0.01 of the maximum counts as full, so float rounding does not trigger a
        /// repair on every pass.
        /// </summary>
        private const float HealthEpsilon = 0.01f;

        // prefab hash -> base health, harvested from ZNetScene.
        private static readonly Dictionary<int, float> _baseHealth = new Dictionary<int, float>();

        // prefab hash -> prefab name. The sweep works on ZDO objects, whose
        // GetPrefab() answers with the hash; the log wants the name, and
        // caching it here costs one string per hull type.
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        /// <summary>
        /// Names in the order the world sweep walks them. When empty, Tick stops before any pass.
        /// </summary>
        private static readonly List<string> _prefabs = new List<string>();
        /// <summary>
        /// Shared by the near pass and the sweep; each use clears it before and after.
        /// </summary>
        private static readonly List<ZDO> _scratch = new List<ZDO>();
        /// <summary>
        /// Hulls the near pass has repaired since the last interval. This stops players standing
        /// close together from repairing one hull twice, and lets the sweep skip those hulls.
        /// </summary>
        private static readonly HashSet<ZDOID> _doneThisPass = new HashSet<ZDOID>();
        /// <summary>
        /// Uids the sweep has found but not yet repaired. A hull removed in the meantime comes back
        /// null from GetZDO and is skipped.
        /// </summary>
        private static readonly Queue<ZDOID> _queue = new Queue<ZDOID>();
        private static readonly Stopwatch _clock = new Stopwatch();

        /// <summary>
        /// A missing setting reads as off.
        /// </summary>
        public static bool IsEnabled =>
            NjordConfig.BoatRepair_Enable != null && NjordConfig.BoatRepair_Enable.Value;

        public static void Tick(float dt)
        {
            if (!IsEnabled || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            if (_scene != ZNetScene.instance)
            {
                Initialize(ZNetScene.instance);
            }
            // With no repairable hull types, _scene is already set, so nothing happens until the
            // scene changes.
            if (_prefabs.Count == 0)
            {
                return;
            }

            _timer += dt;
            // A missing setting counts as 60 s. A setting of 1 is held at 5 s, and 1000 at 600 s.
            float interval = Mathf.Clamp(
                NjordConfig.BoatRepair_Interval != null ? NjordConfig.BoatRepair_Interval.Value : 60f,
                5f, 600f);
            if (_timer >= interval)
            {
                _timer = 0f;
                _doneThisPass.Clear();
                RepairAroundPlayers();

                // A new world sweep starts only when the last one has
                // finished; one still running carries on.
                if (!_sweepActive)
                {
                    _sweepActive = true;
                    _sweepPrefab = 0;
                    _sweepIndex = 0;
                    _queue.Clear();
                }
            }

            if (_sweepActive)
            {
                // Runs on every tick, not only on the interval, so a running sweep advances every
                // frame.
                RunSweep();
            }
        }

        /// <summary>
        /// Forgets the scene, so the next Tick rebuilds the tables. _sweepPrefab and _sweepIndex
        /// are left as they are, because Tick sets both to 0 whenever it starts a sweep.
        /// </summary>
        public static void Reset()
        {
            _scene = null;
            _baseHealth.Clear();
            _names.Clear();
            _prefabs.Clear();
            _timer = 0f;
            _sweepActive = false;
            _queue.Clear();
            _doneThisPass.Clear();
        }

        private static void Initialize(ZNetScene scene)
        {
            // Clearing first keeps tables from a previous scene from mixing with this one.
            Reset();
            _scene = scene;

            // Going through the GameObjects gives a name to log with.
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Ship>() == null)
                {
                    continue;
                }
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // A hull without a WearNTear, or without health, is not one we
                // repair.
                if (wear == null || wear.m_health <= 0f)
                {
                    continue;
                }

                int hash = prefab.name.GetStableHashCode();
                // When two prefabs share a name hash, the first one listed keeps its base health.
                if (_baseHealth.ContainsKey(hash))
                {
                    continue;
                }
                _baseHealth[hash] = wear.m_health;
                _names[hash] = prefab.name;
                _prefabs.Add(prefab.name);
            }

            NjordDebug.Log(string.Format(
                "[BoatRepair] Auto boat repair on: {0} hull type(s): {1}.",
                _prefabs.Count, string.Join(", ", _prefabs)));
        }

        // ---- near pass ------------------------------------------------------

        private static void RepairAroundPlayers()
        {
            // A missing setting counts as 128 m; any value is held between 16 and 512 m.
            float radius = Mathf.Clamp(
                NjordConfig.BoatRepair_PlayerRadius != null ? NjordConfig.BoatRepair_PlayerRadius.Value : 128f,
                16f, 512f);

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    RepairNear(peer.GetRefPos(), radius);
                }
            }

            // The host's own character is not among the peers.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                RepairNear(Player.m_localPlayer.transform.position, radius);
            }
        }

        private static void RepairNear(Vector3 centre, float radius)
        {
            _scratch.Clear();
            // Sectors are 64 m, so a radius in 64s is the smallest box that
            // covers it; the objects themselves are filtered by true distance.
            int zoneRange = Mathf.Max(1, Mathf.CeilToInt(radius / 64f));
            // FindSectorObjects yields the ZDOs themselves, so a hull with no
            // loaded instance is found too.
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(centre),
                new SimulationDistance(zoneRange, 0, true),
                _scratch, null);

            // Comparing squared lengths avoids a square root. A radius of 128 compares against
            // 16384.
            float radiusSq = radius * radius;
            for (int i = 0; i < _scratch.Count; i++)
            {
                ZDO zdo = _scratch[i];
                if (zdo == null || !_baseHealth.ContainsKey(zdo.GetPrefab()))
                {
                    continue;
                }
                if ((zdo.GetPosition() - centre).sqrMagnitude > radiusSq)
                {
                    continue;
                }
                // Add returns false for a uid already handled this pass.
                if (!_doneThisPass.Add(zdo.m_uid))
                {
                    continue;
                }
                RepairBoat(zdo, "near player");
            }
            _scratch.Clear();
        }

        // ---- world pass -----------------------------------------------------

        // GetAllZDOsWithPrefabIterative walks the sectors step by step, so a
        // full sweep runs across many frames rather than in one, within a
        // budget of FrameBudgetMs stopwatch milliseconds a frame.
        private static void RunSweep()
        {
            // With a Stopwatch.Frequency of 10,000,000 ticks a second, 2 ms comes to 20,000 ticks.
            long budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000f);
            _clock.Restart();

            // The budget is checked before each unit of work, so a slice can run over by one
            // repair or one iterator step.
            while (_clock.ElapsedTicks < budget)
            {
                // Draining the queue first means found hulls are repaired before the walk moves
                // on.
                if (_queue.Count > 0)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(_queue.Dequeue());
                    // Hulls already repaired by the near pass this interval are skipped. A hull
                    // the sweep meets twice stops at the full-health check.
                    if (zdo != null && !_doneThisPass.Contains(zdo.m_uid))
                    {
                        RepairBoat(zdo, "world sweep");
                    }
                    continue;
                }

                // Every prefab is walked; the next interval starts a fresh sweep.
                if (_sweepPrefab >= _prefabs.Count)
                {
                    _sweepActive = false;
                    return;
                }

                _scratch.Clear();
                bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    _prefabs[_sweepPrefab], _scratch, ref _sweepIndex);
                // Collect the uids and repair after the iteration rather than
                // inside it.
                for (int i = 0; i < _scratch.Count; i++)
                {
                    _queue.Enqueue(_scratch[i].m_uid);
                }
                _scratch.Clear();

                if (done)
                {
                    // A finished prefab moves straight to the next one in the same frame while
                    // budget remains.
                    _sweepPrefab++;
                    _sweepIndex = 0;
                }
                else
                {
                    // The walk has not finished; come back to it next frame
                    // rather than block this one to get it done.
                    return;
                }
            }
        }

        // ---- the repair -----------------------------------------------------

        private static void RepairBoat(ZDO zdo, string via)
        {
            float baseHealth;
            // A prefab hash missing from the table is not a repairable hull.
            if (zdo == null || !zdo.IsValid() || !_baseHealth.TryGetValue(zdo.GetPrefab(), out baseHealth))
            {
                return;
            }

            // The maximum scales with the world level.
            float maxHealth = baseHealth * WorldLevelMultiplier();

            // Bigger hulls carry more; a save that predates the tier store
            // reads as tier 1. Off when the feature is toggled off.
            maxHealth *= TierHealth(zdo);

            // A hull with no stored health reads as maxHealth and so counts as whole.
            float health = zdo.GetFloat(ZDOVars.s_health, maxHealth);
            if (health >= maxHealth - HealthEpsilon)
            {
                return;
            }

            string name;
            if (!_names.TryGetValue(zdo.GetPrefab(), out name))
            {
                name = "ship";
            }

            // A hull a client is simulating is repaired by that client: it is
            // asked through RPC_Repair rather than having its health written
            // here.
            if (IsSimulatedByClient(zdo))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    zdo.GetOwner(), zdo.m_uid, "RPC_Repair", System.Array.Empty<object>());

                NjordDebug.Info(string.Format(
                    "[BoatRepair] '{0}' at {1:F0}: {2:0} -> {3:0} through its owner ({4}).",
                    name, zdo.GetPosition(), health, maxHealth, via));
                return;
            }

            // Otherwise the server writes the health itself, tells any owner
            // to repair, and announces the new health to everybody.
            zdo.Set(ZDOVars.s_health, maxHealth);
            // This point is also reached when the owner is the server itself, or a client whose
            // active area does not hold the hull. Such an owner is still told to repair.
            long owner = zdo.GetOwner();
            if (owner != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_Repair", System.Array.Empty<object>());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, zdo.m_uid, "RPC_HealthChanged", new object[]
            {
                maxHealth
            });

            NjordDebug.Info(string.Format(
                "[BoatRepair] '{0}' at {1:F0}: {2:0} -> {3:0} written by the server ({4}).",
                name, zdo.GetPosition(), health, maxHealth, via));
        }

        // A hull owned by a connected client and inside that client's active
        // area.
        private static bool IsSimulatedByClient(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            // No owner, or the server's own session, means no client is simulating the hull.
            if (owner == 0L || owner == ZDOMan.GetSessionID())
            {
                return false;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            // The owner must still be connected; a departed owner's hull is repaired by the
            // server.
            return peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos());
        }

        private static float WorldLevelMultiplier()
        {
            // World level 0 or below, or no Game instance, leaves health unscaled.
            if (Game.m_worldLevel <= 0 || Game.instance == null)
            {
                return 1f;
            }
            // For example, a base of 1000 at world level 2 with a piece multiplier of 0.5 gives 1
            // + 2 × 0.5 = 2, so the maximum is 2000 before the tier factor.
            return 1f + (Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier);
        }

        // The tier health factor for a saved hull; 1 for a tier 1 hull, for a
        // hull saved before the tiers existed, and when the feature is off.
        private static float TierHealth(ZDO zdo)
        {
            if (!NjordShipTier.UpgradesEnabled)
            {
                return 1f;
            }
            // The stored tier is held to 1..4, so a stored 7 reads as tier 4 and 0 as tier 1.
            return NjordShipTier.StatsFor(
                Mathf.Clamp(zdo.GetInt("NjordShipTier", NjordShipTier.MinTier), NjordShipTier.MinTier, NjordShipTier.HardMaxTier)).Health;
        }
    }
}
