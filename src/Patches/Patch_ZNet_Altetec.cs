/*
 * Harmony patches tie the session lifecycle and helm use into Njord's systems. On ZNet.Awake the
 * speed sampler is reset and the Altetec export coroutine starts. On ZNet.OnDestroy, a prefix
 * flushes and resets the sampler and shuts the export down. Taking a ship's helm routes the claim
 * to the authority engine, records the controller and tries to claim the hull. Leaving the helm
 * releases it only if the player was the recorded controller and is no longer aboard.
 */
using UnityEngine;
using HarmonyLib;

namespace Njord.Patches
{
    using Njord.Core;

    // Optional bonus: uses Njord's speed sampler + Altetec export
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class Njord_ZNet_Awake_Altetec
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (Plugin.Instance == null) return;

            // Reset cadence/round memory on session start
            NjordSpeedSampler.Reset();

            Plugin.Instance.StartCoroutine(NjordAltetecExport.InitWhenReady());
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class Njord_ZNet_OnDestroy_Altetec
    {
        /// <summary>
        /// This is a prefix, so the flush runs before ZNet's own OnDestroy code.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix()
        {
            // Flush any accumulated samples BEFORE the session is torn down
            NjordSpeedSampler.Flush(true);
            NjordSpeedSampler.Reset();

            NjordAltetecExport.Shutdown();
        }
    }

    [HarmonyPatch(typeof(Player), "StartDoodadControl")]
    public static class NjordDoodadControlRune
    {
        /// <summary>
        /// Harmony binds __instance and shipControl by name to the patched method. Only controllers
        /// that are ShipControlls go on.
        /// </summary>
        private static void Postfix(Player __instance, IDoodadController shipControl)
        {
            if (__instance == null || shipControl == null) return;

            // Ensure it's a ship control
            var sc = shipControl as ShipControlls;
            if (sc == null) return;

            var ship = sc.m_ship;
            if (ship == null) return;

            long playerId = __instance.GetPlayerID();

            NjordDebug.Auth($"[Helm‑Bind] StartDoodadControl: player={playerId} ship={ship.name} isServer={ZNet.instance?.IsServer()} legacyFallback={NjordAuthorityEngine.UseLegacyFallback}");

            // Route the helm claim through NjordAuthorityEngine unless the legacy fallback is active.
            if (!NjordAuthorityEngine.UseLegacyFallback && ZNet.instance != null)
            {
                if (ZNet.instance.IsServer())
                {
                    NjordAuthorityEngine.Server_OnHelmClaim(ship, playerId);
                }
                else
                {
                    NjordAuthorityEngine.Client_RequestControl(ship);
                }
            }

            // Record the controller (Controls object)
            Njord_ShipControlTracker.SetControl(ship, playerId);
            // Claim the hull if it is unowned; otherwise report which peer simulates it.
            if (!NjordAuthorityEngine.ClaimHullIfUnowned(ship))
            {
                var zn = ship.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && !zn.IsOwner())
                {
                    NjordDebug.Auth($"[Helm‑Bind] {ship.name} is simulated by peer {zn.GetZDO().GetOwner()}; awaiting hand-off.");
                }
            }

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[Helm‑Bind] Player {playerId} takes helm of {ship.name}.");
        }
    }

    // Release control when player stops using rudder and is no longer aboard
    [HarmonyPatch(typeof(ShipControlls), "OnUseStop")]
    public static class NjordDoodadReleaseRune
    {
        private static void Postfix(ShipControlls __instance, Player player)
        {
            if (__instance == null || player == null) return;
            var ship = __instance.m_ship;
            if (ship == null) return;

            long playerId = player.GetPlayerID();
            long currentController = Njord_ShipControlTracker.GetControllerForShip(ship);
            // Only the recorded controller can release, so OnUseStop from any other player does
            // nothing.
            if (currentController != playerId) return;

            // A controller still aboard keeps the helm; the release happens only once they are off
            // the boat.
            if (ship.IsPlayerInBoat(player))
            {
                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Debug($"[Helm‑Release] Player {playerId} let go of the helm of {ship.name} but is still aboard; the sea keeps her course.");
                return;
            }

            NjordAuthorityEngine.ReleaseHelm(ship, playerId);
            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[Helm‑Release] Player {playerId} released helm of {ship.name}.");
        }
    }
}
