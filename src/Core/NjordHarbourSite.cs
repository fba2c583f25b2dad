using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Finds a sane place to put the harbour: somewhere you can walk to and a boat can leave from.
    ///
    /// A candidate is a beach a little above the water, unblocked, reasonably level, with deep
    /// water within reach of it; the search sweeps rings of bearings outward from an origin.
    /// </summary>
    public static class NjordHarbourSite
    {
        /// <summary>
        /// The search covers 18, 24, ... 78 m; 80 is not reached because 78 + 6 overshoots.
        /// </summary>
        private const float RadiusMin = 18f;
        private const float RadiusMax = 80f;
        private const float RadiusStep = 6f;
        /// <summary>
        /// 24 bearings gives a candidate every 15 degrees on each ring.
        /// </summary>
        private const int Bearings = 24;

        /// <summary>How far off the stand the launch point is looked for.</summary>
        private const float LaunchDistance = 14f;

        /// <summary>Ground must sit between these above the water to count as a beach.</summary>
        private const float BeachMin = 0.4f;
        private const float BeachMax = 3.2f;

        /// <summary>The launch must go BACK DOWN to at least this far under the water - enough to cut it.</summary>
        private const float LaunchDepth = 1.8f;

        /// <summary>How far above the probe point the downward cast starts.</summary>
        private const float FloorClearance = 2f;

        /// <summary>A real floor sits within this of where it stands; a phantom one is far above it.</summary>
        private const float FloorHeadroom = 0.5f;

        /// <summary>
        /// Shared buffer for RaycastNonAlloc; hits past 32 are dropped, and calls must not overlap.
        /// </summary>
        private static readonly RaycastHit[] FloorHits = new RaycastHit[32];
        private static int _solidMask;

        public static float WaterLevel => ZoneSystem.instance != null
            ? ZoneSystem.instance.m_waterLevel
            : 30f;

        /// <summary>The layers the floor cast treats as solid ground.</summary>
        private static int SolidMask
        {
            get
            {
                // Zero doubles as "not computed yet", so a mask that truly came out zero would be
                // rebuilt on every read.
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _solidMask;
            }
        }

        /// <summary>
        /// The highest walkable surface at or just above <paramref name="p"/>: a cast straight DOWN
        /// through the solid layers, skipping colliders with a rigidbody and those under
        /// <paramref name="ignore"/>, compared with the world's own ground height.
        /// </summary>
        public static bool FloorAt(Vector3 p, Transform ignore, out float y)
        {
            y = 0f;
            bool found = false;
            // Hits more than 0.5 m above p are ignored: roofs and overhangs the cast started
            // above, not a floor underfoot.
            float headroom = p.y + FloorHeadroom;
            Vector3 from = new Vector3(p.x, p.y + FloorClearance, p.z);
            int n = Physics.RaycastNonAlloc(from, Vector3.down, FloorHits, 2000f, SolidMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = FloorHits[i].collider;
                if (c == null || c.attachedRigidbody != null) continue;
                if (ignore != null && c.transform.IsChildOf(ignore)) continue;
                float h = FloorHits[i].point.y;
                if (h > headroom) continue;
                // Keeps the highest qualifying hit, since RaycastNonAlloc returns hits in no set
                // order.
                if (found && h <= y) continue;
                y = h;
                found = true;
            }
            // And the world's own heightfield.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(p, out float gh)
                && (!found || gh > y))
            {
                y = gh;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Where the world spawn is: the icon position of the game's start location
        /// ("StartTemple" where none is set).
        /// </summary>
        public static bool TryGetSpawnPoint(out Vector3 spawn)
        {
            spawn = Vector3.zero;
            try
            {
                if (ZoneSystem.instance == null) return false;
                // Falls back to "StartTemple" both when Game is absent and when the configured
                // name is empty.
                string start = Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";
                if (string.IsNullOrEmpty(start)) start = "StartTemple";
                return ZoneSystem.instance.GetLocationIcon(start, out spawn);
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[Harbour] Could not read the world spawn: " + e.Message);
                return false;
            }
        }

        /// <summary>The nearest sane berth to the world's spawn point.</summary>
        public static Site FindNearSpawn()
        {
            if (!TryGetSpawnPoint(out Vector3 spawn))
            {
                NjordDebug.Warn("[Harbour] The world spawn is not known yet; no site can be chosen.");
                // The default Site has Found false, which callers check before using any position.
                return default;
            }

            return FindNear(spawn);
        }

        public static Site FindNear(Vector3 origin)
        {
            // MaxValue so the first valid candidate always beats it; Found stays false until one
            // does.
            var best = new Site { Score = float.MaxValue };
            if (ZoneSystem.instance == null) return best;

            float water = WaterLevel;

            for (float radius = RadiusMin; radius <= RadiusMax; radius += RadiusStep)
            {
                for (int i = 0; i < Bearings; i++)
                {
                    float bearing = i * (360f / Bearings);
                    Vector3 dir = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
                    Vector3 candidate = origin + dir * radius;

                    if (!Evaluate(candidate, water, out Site site)) continue;

                    // Distance is added after slope scoring, so 1 unit of summed slope weighs as
                    // much as 4 m of walk.
                    site.Score += Vector3.Distance(origin, site.Stand);
                    if (site.Score < best.Score) best = site;
                }

                // A site within reach is what you want; only widen the net if nothing was found.
                if (best.Found) break;
            }

            if (!best.Found)
                NjordDebug.Warn($"[Harbour] No shoreline found within {RadiusMax:0}m of {origin}. " +
                                 "Nothing placed - use njord.harbour.place.");

            return best;
        }

        /// <summary>
        /// Measures one candidate against the world heightfield.
        /// </summary>
        public static bool Evaluate(Vector3 p, float water, out Site site)
        {
            site = default;

            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            // Unloaded zones also stop the launch ring below from reading terrain that is not
            // there yet.
            if (!zs.IsZoneLoaded(p)) return false;                       // not generated; GetGroundHeight would lie

            if (!zs.GetGroundHeight(p, out float y)) return false;
            // Example with water at 30: ground must be between 30.4 and 33.2 to count as beach.
            if (y < water + BeachMin || y > water + BeachMax) return false;

            // And nothing else already blocks the ground.
            var probe = new Vector3(p.x, y, p.z);
            if (zs.IsBlocked(probe)) return false;

            // A launch point out at the rim: the deepest point on a ring around the stand,
            // raised to the water level.
            float best = float.MaxValue;
            Vector3 launch = Vector3.zero;
            for (int i = 0; i < 16; i++)
            {
                float bearing = i * (360f / 16f);
                Vector3 dir = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
                Vector3 c = probe + dir * LaunchDistance;
                if (!zs.IsZoneLoaded(c)) continue;
                if (!zs.GetGroundHeight(c, out float h)) continue;
                if (h >= best) continue;
                best = h;
                launch = new Vector3(c.x, water, c.z);
            }
            // With water at 30 the deepest rim point must be at or below 28.2, or the berth is
            // rejected.
            if (best > water - LaunchDepth) return false;   // no deep water out there either

            // Reasonably flat close in, or the prefab's own colliders clip visibly.
            float slope = 0f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward;
                // Sums the height difference at four points 2 m out; a sample that fails to read
                // adds nothing.
                if (zs.GetGroundHeight(probe + d * 2f, out float h)) slope += Mathf.Abs(h - y);
            }

            site.Found = true;
            site.Stand = probe;
            site.Launch = launch;
            // Example: drops of 0.1, 0.2, 0, 0.3 sum to 0.6, giving a score of 2.4 before distance
            // is added.
            site.Score = slope * 4f; // a level spot beats a shorter walk
            return true;
        }

        /// <summary>
        /// The water's edge off an already-chosen berth: the same ring walk
        /// <see cref="Evaluate"/> uses to find its own launch point, taken on its own.
        /// </summary>
        public static Vector3 LaunchPointNear(Vector3 stand)
        {
            var zs = ZoneSystem.instance;
            float water = WaterLevel;
            if (zs == null) return stand;
            float best = float.MaxValue;
            Vector3 launch = stand;
            for (int i = 0; i < 16; i++)
            {
                float bearing = i * (360f / 16f);
                Vector3 dir = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
                Vector3 c = stand + dir * LaunchDistance;
                if (!zs.GetGroundHeight(c, out float h)) continue;
                if (h >= best) continue;
                best = h;
                launch = new Vector3(c.x, water, c.z);
            }
            return launch;
        }

        public struct Site
        {
            public bool Found;
            public Vector3 Stand;
            public Vector3 Launch;
            public float Score;
        }
    }
}
