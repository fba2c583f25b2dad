using System.Collections.Generic;
using Njord.Core;
using HarmonyLib;
using UnityEngine;

namespace Njord.Patches;

/// <summary>
/// Refcounts the triggering colliders per (ship, player) so that only the first entry and
/// the last exit reach the vanilla <c>Ship.OnTriggerEnter</c> / <c>Ship.OnTriggerExit</c>
/// handlers; repeated crossings only adjust <c>Character.InNumShipVolumes</c>.
/// </summary>
internal static class NjordShipBoardingVolumes
{
    // (ship, player) -> number of triggering colliders currently contributing volume count.
    private static readonly Dictionary<Ship, Dictionary<Player, int>> _volumesPerShip = new Dictionary<Ship, Dictionary<Player, int>>();

    /// <summary>
    /// Returns the count after this entry; 1 means the first collider of this player on this ship.
    /// </summary>
    public static int Enter(Ship ship, Player player)
    {
        if (!_volumesPerShip.TryGetValue(ship, out Dictionary<Player, int> perShip))
        {
            perShip = new Dictionary<Player, int>();
            _volumesPerShip[ship] = perShip;
        }

        // A missing entry leaves before at 0, so the first entry stores 1.
        perShip.TryGetValue(player, out int before);
        before++;
        perShip[player] = before;
        return before;
    }

    /// <summary>
    /// Returns the count left after this exit; 0 means the last collider has gone, or the pair was
    /// never tracked.
    /// </summary>
    public static int Exit(Ship ship, Player player)
    {
        if (!_volumesPerShip.TryGetValue(ship, out Dictionary<Player, int> perShip))
        {
            return 0;
        }
        if (!perShip.TryGetValue(player, out int before))
        {
            return 0;
        }
        if (before <= 0)
        {
            return 0;
        }

        before--;
        if (before > 0)
        {
            perShip[player] = before;
            return before;
        }

        // Empty inner maps and ship keys are removed, so the table holds only pairs that are still
        // inside.
        perShip.Remove(player);
        if (perShip.Count == 0)
        {
            _volumesPerShip.Remove(ship);
        }
        return 0;
    }
}

/// <summary>
/// Vanilla API: <c>Ship.OnTriggerEnter(Collider)</c> — boarding sentinel.
/// Run as a <b>Prefix</b> so the original handler is skipped for redundant collider crossings.
/// </summary>
[HarmonyPatch(typeof(Ship), "OnTriggerEnter", new[] { typeof(UnityEngine.Collider) })]
public static class Njord_Ship_OnTriggerEnter_Dedup
{
    private static bool Prefix(Ship __instance, Collider collider)
    {
        Player component = collider.GetComponent<Player>();
        if (component == null)
        {
            return true;
        }

        int volumesPerShip = NjordShipBoardingVolumes.Enter(__instance, component);
        // Only the first entry runs the vanilla handler; later overlapping colliders just bump the
        // game's volume counter, standing in for the vanilla increment.
        if (volumesPerShip > 1)
        {
            // Keep the refcount in lock-step so Character.InNumShipVolumes stays accurate.
            component.InNumShipVolumes++;
            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
            {
                NjordDebug.Debug($"[Boarding] Suppressed duplicate onboard for {component.GetPlayerName()} on {__instance.name} (volume #{volumesPerShip}).");
            }
            // Returning false skips the vanilla OnTriggerEnter for this collider.
            return false;
        }
        return true;
    }
}

/// <summary>
/// Vanilla API: <c>Ship.OnTriggerExit(Collider)</c> — overboarding sentinel.
/// </summary>
[HarmonyPatch(typeof(Ship), "OnTriggerExit", new[] { typeof(UnityEngine.Collider) })]
public static class Njord_Ship_OnTriggerExit_Dedup
{
    private static bool Prefix(Ship __instance, Collider collider)
    {
        Player component = collider.GetComponent<Player>();
        if (component == null)
        {
            return true;
        }

        int volumesPerShip = NjordShipBoardingVolumes.Exit(__instance, component);
        // A positive remainder means other colliders still hold the player aboard, so vanilla exit
        // is skipped; 0 lets vanilla run its exit logic once.
        if (volumesPerShip > 0)
        {
            component.InNumShipVolumes--;
            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
            {
                NjordDebug.Debug($"[Boarding] Suppressed duplicate overboard for {component.GetPlayerName()} on {__instance.name} (volume #{volumesPerShip} remains).");
            }
            return false;
        }
        return true;
    }
}
