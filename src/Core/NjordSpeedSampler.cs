/*
 * Gathers ship speed samples into one pending report per helmsman and hull, then sends the batches
 * to the server as a routed RPC. Sample wraps OnSample, which filters out invalid input,
 * accumulates helm time, distance and best speed, and then calls Flush. Flush sends only when the
 * interval has passed or force is set. It decides per hull whether the batch best beats the
 * session best, serializes the report through Send, and zeroes each pending entry in place.
 * SessionBest, Outbox and the last flush time are shared static state that Reset clears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Ship observer. Called for owned ships with a helmsman, it records
    /// each hull's best speed, distance sailed and helm time, and reports
    /// them to the server over a routed RPC.
    ///
    /// Samples are batched per helmsman and hull and flushed at most every
    /// FlushInterval seconds, so a flotilla doesn't flood the server. A best
    /// speed is only sent when it beats this session's best for the hull.
    ///
    /// Client->server packet layout:
    ///   Int32  protocol = 3
    ///   String prefab
    ///   Single bestSpeed          (0 unless improved)
    ///   Boolean hasCapability
    ///   Single maxSpeedClaim
    ///   Int32  tier
    ///   String playerName
    ///   Int32  observations
    ///   Int32  recordedSamples
    ///   Int64  playerId
    ///   Single distanceDelta      (metres this report)
    ///   Single durationDelta      (helm seconds this report)
    /// </summary>
    public static class NjordSpeedSampler
    {
        /// <summary>
        /// Best speed already reported this session, keyed by hull prefab alone, so any helmsman's
        /// record raises the bar for every helmsman of that hull.
        /// </summary>
        readonly static Dictionary<string, float> SessionBest = new Dictionary<string, float>();
        /// <summary>
        /// Pending reports keyed "playerId|prefab". Entries remain after a flush, with their
        /// counters zeroed.
        /// </summary>
        readonly static Dictionary<string, Pending> Outbox = new Dictionary<string, Pending>();
        static float _lastFlush;
        const float FlushInterval = 15f;

        sealed class Pending
        {
            public string Prefab;
            public long PlayerId;
            public string PlayerName;
            public float Best;
            public bool HasCap;
            public float Cap;
            public int Tier;
            public int Observed;
            public int Recorded;

            // drained on every flush, failed or not
            public double DistanceMeters;
            public double HelmSeconds;
        }

        public static void Reset()
        {
            SessionBest.Clear();
            Outbox.Clear();
            _lastFlush = 0f;
        }

        /// <summary>
        /// Never throws: a sampling fault must not break the caller.
        /// </summary>
        public static void Sample(Ship ship, float speed, float maxSpeed, float dt)
        {
            try { OnSample(ship, speed, maxSpeed, dt); }
            catch (Exception e) { if (NjordConfig.Debug_Enable.Value) NjordDebug.Warn("[Altetec] Sample failed: " + e.Message); }
        }

        static void OnSample(Ship ship, float speed, float maxSpeed, float dt)
        {
            if (!NjordAltetecExport.IsEnabled) return;
            // Zero, negative, NaN and infinite intervals, and NaN, infinite or negative speeds,
            // are dropped before they reach any total.
            if (ship == null || dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return;
            if (float.IsNaN(speed) || float.IsInfinity(speed) || speed < 0f) return;
            // Only the peer that owns the ship samples it.
            if (!ship.IsOwner()) return;

            var controller = Njord_ShipControlTracker.GetControllerForShip(ship);
            // A controller id of 0 means there is no helmsman, so nothing is recorded.
            if (controller == 0) return;

            var prefab = NjordAltetecExport.CleanPrefab(ship.gameObject.name);
            if (prefab.Length == 0) return;

            var key = controller + "|" + prefab;
            Pending p;
            if (!Outbox.TryGetValue(key, out p))
            {
                p = new Pending { Prefab = prefab, PlayerId = controller };
                Outbox[key] = p;
            }
            // The name resolves only when the local player is the helmsman, and is retried on
            // later samples until it is found.
            if (p.PlayerName == null) p.PlayerName = ResolveHelmsman(controller);

            p.Observed++;
            // Helm time counts every valid sample, including those below the minimum speed.
            p.HelmSeconds += dt;

            // accumulate distance only when speed meets the minimum, so
            // drift never counts as distance
            var minSpeed = NjordConfig.Altetec_MinSpeed != null ? NjordConfig.Altetec_MinSpeed.Value : 1f;
            // With no config entry the minimum is 1. The extra speed > 0 check stops a zero
            // minimum from counting a stopped ship. For example, speed 5 over dt 0.02 adds 0.1
            // metres.
            if (speed >= minSpeed && speed > 0f)
            {
                p.Recorded++;
                p.DistanceMeters += (double)speed * dt;

                // best speed only from intervals that accumulated distance
                if (speed > p.Best)
                {
                    p.Best = speed;
                    // The cap and tier are taken from the sample that set the best, so they
                    // describe that moment.
                    p.HasCap = maxSpeed > 0f && !float.IsNaN(maxSpeed) && !float.IsInfinity(maxSpeed);
                    p.Cap = p.HasCap ? maxSpeed : 0f;
                    p.Tier = NjordShipTier.Get(ship);
                }
            }

            // Called on every sample; the interval gate inside Flush limits sends to one batch per
            // FlushInterval seconds.
            Flush(false);
        }

        public static void Flush(bool force)
        {
            if (Outbox.Count == 0) return;

            var now = Time.realtimeSinceStartup;
            // The timestamp is taken before the RPC check, so a missing RPC instance also waits
            // out a full interval.
            if (!force && now - _lastFlush < FlushInterval) return;
            _lastFlush = now;

            if (ZRoutedRpc.instance == null) return;

            foreach (var kv in Outbox)
            {
                var p = kv.Value;
                if (p == null) continue;
                // Entries already zeroed by an earlier flush send nothing.
                if (p.Observed <= 0 && p.Recorded <= 0) continue;

                float best;
                // A hull with no session best always counts as improved. For example, with a
                // session best of 12 and a batch best of 10, the report still goes out, with its
                // best, cap and tier fields zeroed but its distance and time intact.
                bool improved = !SessionBest.TryGetValue(p.Prefab, out best) || p.Best > best;
                if (improved) SessionBest[p.Prefab] = p.Best;

                Send(p, improved);

                // Every counter is reset after sending, including the best, so the next batch
                // competes from zero.
                p.Observed = 0;
                p.Recorded = 0;
                p.Best = 0f;
                p.HasCap = false;
                p.Cap = 0f;
                p.Tier = 0;
                p.DistanceMeters = 0;
                p.HelmSeconds = 0;
            }
        }

        static void Send(Pending p, bool improved)
        {
            try
            {
                var w = new ZPackage();
                // The field order must match the layout in the class summary; the leading 3 is the
                // protocol number.
                w.Write(NjordAltetecExport.WireVersion);
                w.Write(p.Prefab);
                w.Write(improved ? p.Best : 0f);
                w.Write(improved && p.HasCap);
                w.Write(improved ? p.Cap : 0f);
                w.Write(improved ? p.Tier : 0);
                w.Write(p.PlayerName ?? string.Empty);
                w.Write(p.Observed);
                w.Write(p.Recorded);
                w.Write(p.PlayerId);
                // The double totals are narrowed to float on the wire.
                w.Write((float)p.DistanceMeters);
                w.Write((float)p.HelmSeconds);

                ZRoutedRpc.instance.InvokeRoutedRPC(NjordAltetecExport.RpcSpeedReport, w);
            }
            catch (Exception e)
            {
                if (NjordConfig.Debug_Enable.Value) NjordDebug.Warn("[Altetec] Speed report for " + p.Prefab + " failed to send: " + e.Message);
            }
        }

        static string ResolveHelmsman(long controller)
        {
            var local = Player.m_localPlayer;
            if (local == null) return null;
            if (local.GetPlayerID() != controller) return null;

            var name = local.GetPlayerName();
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
