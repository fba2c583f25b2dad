using System;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// The physical half of a refit: health and cargo, per hull instance. Base values are
    /// captured once and every tier is applied against them.
    /// </summary>
    public class NjordTierState : MonoBehaviour
    {
        Ship        _ship;
        WearNTear   _wear;
        Container   _container;

        float _baseHealth;
        int   _baseWidth;
        int   _baseHeight;
        bool  _captured;

        // -1, not the identity: so the first Apply always runs.
        int _appliedTier = -1;

        // --- Lifecycle -----------------------------------------------------------------

        /// <summary>
        /// Applies this hull's current tier, adding the component if it is not already carried.
        /// </summary>
        public static void ApplyTo(Ship ship)
        {
            if (ship == null) return;
            NjordTierState state = ship.GetComponent<NjordTierState>();
            if (state == null) state = ship.gameObject.AddComponent<NjordTierState>();
            state.Apply();
        }

        void Awake()
        {
            _ship      = GetComponent<Ship>();
            _wear      = GetComponent<WearNTear>();
            _container = GetComponentInChildren<Container>();
            Capture();
        }

        void Capture()
        {
            if (_captured) return;

            // Capture once. Every tier multiplies the *base*; multiplying the current value
            // would compound across re-entries.
            if (_wear != null) _baseHealth = _wear.m_health;
            if (_container != null) { _baseWidth = _container.m_width; _baseHeight = _container.m_height; }
            _captured = true;
        }

        public void Apply()
        {
            try
            {
                Capture();
                if (_ship == null) return;

                int tier = NjordShipTier.UpgradesEnabled ? NjordShipTier.Get(_ship) : NjordShipTier.MinTier;
                if (tier == _appliedTier) return;

                NjordShipTier.TierStats stats = NjordShipTier.StatsFor(tier);
                // Only a re-apply rescales the stored health; -1 means never applied.
                bool rescaleStored = _appliedTier >= NjordShipTier.MinTier;

                ApplyHealth(stats, rescaleStored);
                ApplyCargo(stats);
                _appliedTier = tier;
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Tier] Could not apply tier to {name}: {e.Message}");
            }
        }

        /// <summary>
        /// Scales the hull's maximum health by the tier. On a re-tier the owner also rescales
        /// the stored health by the same ratio, so the damage fraction stays what it was.
        /// </summary>
        void ApplyHealth(NjordShipTier.TierStats stats, bool rescaleStored)
        {
            if (_wear == null || _baseHealth <= 0f) return;

            float target = _baseHealth * stats.Health;
            float previous = _wear.m_health;
            if (Mathf.Approximately(target, previous)) return;

            _wear.m_health = target;

            if (!rescaleStored) return; // first application: nothing to rescale yet

            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null || previous <= 0f) return;

            float fraction = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, previous) / previous);
            zdo.Set(ZDOVars.s_health, target * fraction);
        }

        /// <summary>
        /// Adds the tier's spare rows on top of the chest's base height. Never narrows or
        /// shrinks it.
        /// </summary>
        void ApplyCargo(NjordShipTier.TierStats stats)
        {
            if (_container == null || _baseWidth <= 0) return;

            int height = _baseHeight + stats.Cargo;
            if (height <= _container.m_height) return;

            _container.m_height = height;
        }
    }
}
