using Njord.Core;
using HarmonyLib;
using UnityEngine;

namespace Njord.Patches;

/// <summary>
/// Tells the VFX cache to drop the <see cref="NjordRuneVFX"/> emitter of a ship when the
/// GameObject is destroyed, so stale entries don't accumulate across a long session.
/// </summary>
public sealed class NjordShipEmitterCleanup : MonoBehaviour
{
    internal object Ship;

    void OnDestroy()
    {
        try
        {
            // Exceptions are swallowed because this runs during destruction, when the cache may
            // already be gone.
            if (Ship != null)
            {
                NjordRuneVFX.RemoveEmitterForShip(Ship);
            }
        }
        catch { }
    }
}
