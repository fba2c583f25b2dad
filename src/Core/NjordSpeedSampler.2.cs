/*
 * Accepts per-tick speed samples for a ship and keeps running totals in an outbox entry for each
 * helmsman and hull prefab. Samples are dropped when they are not finite, when this client does
 * not own the ship, or when nobody is at the helm. Every accepted sample calls Flush(false), which
 * is throttled by a real-time clock. Flush sends each entry through a routed RPC and then zeroes
 * its totals, but the entry stays in the outbox. SessionBest, kept per prefab, decides whether a
 * report carries its best speed, cap and tier or sends zeros for them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Samples the speed of a helmed hull on its owner's client and reports the
    /// accumulated figures to the server at a fixed interval.
    /// </summary>
    public static class NjordSpeedSampler
    {
        /// <summary>What is gathered for one helmsman on one prefab between reports.</summary>
        private sealed class Pending
        {
            public string Prefab;
            public long PlayerId;
            public string PlayerName;
            public float Best;
            public bool HasCap;
            public float Cap;
            public int Tier;
            /// <summary>
            /// Observed counts every accepted sample; Recorded counts only those at or above the
            /// minimum speed.
            /// </summary>
            public int Observed;
            public int Recorded;
            /// <summary>
            /// Sum of speed × dt over recorded samples. For example, 5 for 0.02 s adds 0.1.
            /// </summary>
            public double DistanceMeters;
            public double HelmSeconds;
        }

        /// <summary>
        /// Seconds of real time between unforced sends, measured against Time.realtimeSinceStartup.
        /// </summary>
        private const float FlushInterval = 15f;

        /// <summary>
        /// Starts at 0, so the first unforced flush of a session can go out only once real time
        /// reaches 15 s.
        /// </summary>
        private static float _lastFlush;

        /// The best speed reported per prefab this session.
        private static readonly Dictionary<string, float> SessionBest =
            new Dictionary<string, float>();

        /// Pending reports, keyed by player id and prefab.
        private static readonly Dictionary<string, Pending> Outbox =
            new Dictionary<string, Pending>();

        public static void Reset()
        {
            SessionBest.Clear();
            Outbox.Clear();
            _lastFlush = 0f;
        }

        public static void Sample(Ship ship, float speed, float maxSpeed, float dt)
        {
            try
            {
                if (!NjordAltetecExport.IsEnabled)
                {
                    return;
                }
                if (ship == null || dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt))
                {
                    return;
                }
                if (float.IsNaN(speed) || float.IsInfinity(speed) || speed < 0f)
                {
                    return;
                }
                if (!ship.IsOwner())
                {
                    return;
                }
                // A controller id of 0 means nobody holds the helm, and the sample is discarded.
                long controller = Njord_ShipControlTracker.GetControllerForShip(ship);
                if (controller == 0L)
                {
                    return;
                }
                string prefab = NjordAltetecExport.CleanPrefab(ship.gameObject.name);
                if (prefab.Length == 0)
                {
                    return;
                }

                // One entry per player per prefab: one helmsman on two prefabs gets two entries,
                // and two players on the same prefab also get two.
                string key = controller.ToString() + "|" + prefab;
                Pending pending;
                if (!Outbox.TryGetValue(key, out pending))
                {
                    pending = new Pending { Prefab = prefab, PlayerId = controller };
                    Outbox[key] = pending;
                }
                // Retried on every sample until it resolves. It only resolves when the local
                // player is the controller; otherwise it stays null and is sent as an empty
                // string.
                if (pending.PlayerName == null)
                {
                    pending.PlayerName = ResolveHelmsman(controller);
                }

                pending.Observed++;
                pending.HelmSeconds += dt;

                // Falls back to 1 when the config entry is missing. The extra speed > 0 test keeps
                // standing still from counting when the configured minimum is zero or negative.
                float minSpeed = NjordConfig.Altetec_MinSpeed != null ? NjordConfig.Altetec_MinSpeed.Value : 1f;
                if (speed >= minSpeed && speed > 0f)
                {
                    pending.Recorded++;
                    pending.DistanceMeters += (double)speed * dt;
                    // Best is reset to 0 at each flush, so cap and tier describe the fastest
                    // sample of the current interval only.
                    if (speed > pending.Best)
                    {
                        pending.Best = speed;
                        // A zero, negative, NaN or infinite maxSpeed leaves HasCap false and Cap
                        // 0.
                        pending.HasCap = maxSpeed > 0f && !float.IsNaN(maxSpeed) && !float.IsInfinity(maxSpeed);
                        pending.Cap = pending.HasCap ? maxSpeed : 0f;
                        pending.Tier = NjordShipTier.Get(ship);
                    }
                }
                // Called every sample; the interval check inside Flush decides whether anything is
                // actually sent.
                Flush(false);
            }
            catch (Exception ex)
            {
                // Failures are swallowed and only logged when debug logging is on.
                if (NjordConfig.Debug_Enable.Value)
                {
                    NjordDebug.Warn("[Altetec] Sample failed: " + ex.Message);
                }
            }
        }

        /// <summary>Sends every pending report, at most once per interval unless forced.</summary>
        public static void Flush(bool force)
        {
            if (Outbox.Count == 0)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (!force && now - _lastFlush < FlushInterval)
            {
                return;
            }
            // The clock moves before the RPC check. When ZRoutedRpc is missing, the totals keep
            // accumulating and the next attempt waits a full interval.
            _lastFlush = now;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Pending> entry in Outbox)
            {
                Pending pending = entry.Value;
                // Entries zeroed by an earlier flush are skipped until they gather new samples;
                // entries are never removed here.
                if (pending == null || (pending.Observed <= 0 && pending.Recorded <= 0))
                {
                    continue;
                }

                float previous;
                // The first report of a prefab always counts as improved, and an equal speed does
                // not. Because SessionBest is per prefab, player A at 12 followed by player B at
                // 10 on the same hull marks B's report unimproved.
                bool improved = !SessionBest.TryGetValue(pending.Prefab, out previous) || pending.Best > previous;
                if (improved)
                {
                    SessionBest[pending.Prefab] = pending.Best;
                }
                // Sent even when not improved, so counts, distance and helm time are still
                // reported.
                Send(pending, improved);

                // Totals are cleared whatever the outcome, since Send catches its own failures.
                pending.Observed = 0;
                pending.Recorded = 0;
                pending.Best = 0f;
                pending.HasCap = false;
                pending.Cap = 0f;
                pending.Tier = 0;
                pending.DistanceMeters = 0d;
                pending.HelmSeconds = 0d;
            }
        }

        private static void Send(Pending pending, bool improved)
        {
            try
            {
                // The leading 3 and the field order make up the report's layout. Change them only
                // together with whatever reads Njord_AltetecSpeedReport.
                ZPackage package = new ZPackage();
                package.Write(3);
                package.Write(pending.Prefab);
                package.Write(improved ? pending.Best : 0f);
                package.Write(improved && pending.HasCap);
                package.Write(improved ? pending.Cap : 0f);
                package.Write(improved ? pending.Tier : 0);
                package.Write(pending.PlayerName ?? string.Empty);
                package.Write(pending.Observed);
                package.Write(pending.Recorded);
                package.Write(pending.PlayerId);
                package.Write((float)pending.DistanceMeters);
                package.Write((float)pending.HelmSeconds);
                ZRoutedRpc.instance.InvokeRoutedRPC("Njord_AltetecSpeedReport", package);
            }
            catch (Exception ex)
            {
                if (NjordConfig.Debug_Enable.Value)
                {
                    NjordDebug.Warn("[Altetec] Speed report for " + pending.Prefab + " failed to send: " + ex.Message);
                }
            }
        }

        /// <summary>The local player's name, when the local player is the one at the helm.</summary>
        private static string ResolveHelmsman(long controller)
        {
            // Returns null whenever the controller is another player, so only a helmsman on their
            // own client is named.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return null;
            }
            if (player.GetPlayerID() != controller)
            {
                return null;
            }
            string name = player.GetPlayerName();
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return null;
        }
    }
}
