/*
 * A component on a ship's GameObject that, when Unity destroys the object, asks NjordRuneVFX to
 * drop the emitter entry for the object held in its Ship field. Exceptions are swallowed so
 * teardown carries on.
 */
using UnityEngine;
using HarmonyLib;
using Njord.Core;

namespace Njord.Patches
{
    /// <summary>
    /// Drops a ship's tracked rune-emitter entry when the ship's GameObject
    /// is destroyed, so the shared emitter cache is cleaned up the moment the
    /// vessel is gone.
    /// </summary>
    public sealed class NjordShipEmitterCleanup : MonoBehaviour
    {
        /// <summary>
        /// Set from outside. While it is null, OnDestroy removes nothing.
        /// </summary>
        internal object Ship;

        private void OnDestroy()
        {
            try
            {
                if (Ship != null)
                {
                    NjordRuneVFX.RemoveEmitterForShip(Ship);
                }
            }
            catch { }
        }
    }
}
