/*
 * Exposes the plugin's config entries as read-only properties on one shared instance. Each getter
 * reads the entry's current Value on every access, so callers always see the latest setting.
 */
using UnityEngine;

namespace Njord.Core
{
    public class NjordRuntimeConfig
    {
        /// <summary>
        /// Created once, when the type initialises. It holds no state of its own.
        /// </summary>
        public static NjordRuntimeConfig Instance { get; } = new NjordRuntimeConfig();

        /// <summary>
        /// These force and multiplier values are passed through as stored, with no clamping.
        /// </summary>
        public float SteeringMultiplier => NjordConfig.SteeringMultiplier.Value;
        public float AccelerationMultiplier => NjordConfig.AccelerationMultiplier.Value;
        public float BaseForwardForce => NjordConfig.BaseForwardForce.Value;
        public float BaseReverseForce => NjordConfig.BaseReverseForce.Value;
        public float SailForwardForce => NjordConfig.SailForwardForce.Value;
        public float HalfSailForce => NjordConfig.HalfSailForce.Value;
        public float FullSailForce => NjordConfig.FullSailForce.Value;
        public float ReverseKick => NjordConfig.ReverseKick.Value;
        
        /// <summary>
        /// Booleans read each time, so toggling one in config takes effect on the next read.
        /// </summary>
        public bool Wind_SystemEnable => NjordConfig.Wind_SystemEnable.Value;
        public bool Wind_AlwaysFull => NjordConfig.Wind_AlwaysFull.Value;
        public bool Wind_NoDeadZone => NjordConfig.Wind_NoDeadZone.Value;
        public bool Wind_BlendToFull => NjordConfig.Wind_BlendToFull.Value;
        public float Wind_BlendRate => NjordConfig.Wind_BlendRate.Value;
        public float Wind_GracePeriodDelay => NjordConfig.Wind_GracePeriodDelay.Value;
        
        public bool VFX_Enable => NjordConfig.VFX_Enable.Value;
        public Color VFX_Color => NjordConfig.VFX_Color.Value;
        
        public bool Debug_Enable => NjordConfig.Debug_Enable.Value;
        public bool Debug_PhysicsWind => NjordConfig.Debug_PhysicsWind.Value;
        public bool Debug_AuthControl => NjordConfig.Debug_AuthControl.Value;

        /// <summary>
        /// One speed cap per boat type, each read independently from its own entry.
        /// </summary>
        public float MaxSpeed_Raft => NjordConfig.MaxSpeed_Raft.Value;
        public float MaxSpeed_Karve => NjordConfig.MaxSpeed_Karve.Value;
        public float MaxSpeed_Longship => NjordConfig.MaxSpeed_Longship.Value;
        public float MaxSpeed_Drakkar => NjordConfig.MaxSpeed_Drakkar.Value;
    }
}
