/*
 * Counts, for each ship and player, how many of the ship's boarding trigger volumes the player is
 * inside. Only the first enter and the last exit reach Ship's own OnTriggerEnter and
 * OnTriggerExit. Duplicate events are swallowed but still move Player.InNumShipVolumes by one, so
 * every extra volume is counted in and out. An exit with no recorded enter changes nothing here
 * and passes to the stock method.
 */
using System.Collections.Generic;
using HarmonyLib;
using Njord.Core;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// Per-player perimeter-volume refcount for each Ship.
    ///
    /// Unity fires OnTriggerEnter once per perimeter Collider, so a ship with
    /// several boarding colliders fires Enter several times for one player.
    ///
    /// This table tracks how many times each (Ship, Player) pair has entered.
    /// Only the first Enter and the Exit that drops a pair back to zero are
    /// forwarded to vanilla; the duplicates only adjust
    /// Player.InNumShipVolumes.
    ///
    /// Single-threaded: every caller is a main-thread Unity trigger event.
    /// </summary>
    internal static class NjordShipBoardingVolumes
    {
        private static readonly Dictionary<Ship, Dictionary<Player, int>> _volumesPerShip = new Dictionary<Ship, Dictionary<Player, int>>();

        /// <summary>
        /// Returns the count after adding one. The first Enter for a pair returns 1 and creates the
        /// inner table if needed.
        /// </summary>
        public static int Enter(Ship ship, Player player)
        {
            if (!_volumesPerShip.TryGetValue(ship, out Dictionary<Player, int> perPlayer))
            {
                perPlayer = new Dictionary<Player, int>();
                _volumesPerShip[ship] = perPlayer;
            }

            // An unseen player leaves count at 0, so the increment starts from 1.
            perPlayer.TryGetValue(player, out int count);
            count++;
            perPlayer[player] = count;
            return count;
        }

        /// <summary>
        /// Returns the count left after removing one, with 0 for both the last volume left and an
        /// untracked pair. For example, with two colliders, enters return 1 then 2 and exits return
        /// 1 then 0, so only the first enter and the second exit reach the stock methods.
        /// </summary>
        public static int Exit(Ship ship, Player player)
        {
            if (!_volumesPerShip.TryGetValue(ship, out Dictionary<Player, int> perPlayer)
                || !perPlayer.TryGetValue(player, out int count)
                || count <= 0)
            {
                return 0;
            }

            count--;
            if (count > 0)
            {
                perPlayer[player] = count;
                return count;
            }

            // Empty tables are dropped, so players and ships that have left are no longer held as
            // keys.
            perPlayer.Remove(player);
            if (perPlayer.Count == 0)
            {
                _volumesPerShip.Remove(ship);
            }
            return 0;
        }
    }

    [HarmonyPatch(typeof(Ship), "OnTriggerEnter", new System.Type[] { typeof(Collider) })]
    public static class Njord_Ship_OnTriggerEnter_Dedup
    {
        static bool Prefix(Ship __instance, Collider collider)
        {
            Player player = collider.GetComponent<Player>();
            if (player == null) return true;

            int count = NjordShipBoardingVolumes.Enter(__instance, player);
            // A count of 1 is the first volume, so the stock enter runs for it.
            if (count <= 1) return true;

            // The duplicate still raises InNumShipVolumes even though the stock enter is skipped.
            player.InNumShipVolumes++;

            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                NjordDebug.Debug(
                    $"[Boarding] Suppressed duplicate onboard for {player.GetPlayerName()} on {__instance.name} (volume #{count}).");
            // Returning false skips the stock OnTriggerEnter for this duplicate.
            return false;
        }
    }

    [HarmonyPatch(typeof(Ship), "OnTriggerExit", new System.Type[] { typeof(Collider) })]
    public static class Njord_Ship_OnTriggerExit_Dedup
    {
        static bool Prefix(Ship __instance, Collider collider)
        {
            Player player = collider.GetComponent<Player>();
            if (player == null) return true;

            int count = NjordShipBoardingVolumes.Exit(__instance, player);
            // A remaining count of 0 means the last volume was left or the exit was untracked, so
            // the stock exit runs.
            if (count <= 0) return true;

            // Each suppressed exit takes back one of the increments the suppressed enters made.
            player.InNumShipVolumes--;

            if (NjordConfig.Debug_Enable.Value && NjordConfig.Debug_AuthControl.Value)
                NjordDebug.Debug(
                    $"[Boarding] Suppressed duplicate overboard for {player.GetPlayerName()} on {__instance.name} (volume #{count} remains).");
            return false;
        }
    }
}
