using HarmonyLib;
using Njord.Core;
using Njord.HUD;
using UnityEngine;

namespace Njord.Patches
{
    /// <summary>
    /// The yard closes when the player leaves the world. The ledger closes with it.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class Njord_ZNet_OnDestroy_Harbour
    {
        /// <summary>
        /// Runs before the game tears down its network state, so each shutdown still sees the world
        /// it is closing. The panel closes first so nothing in it outlives the yard.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix()
        {
            NjordShipwrightPanel.Close();
            NjordFirstBoat.Shutdown();
            NjordHarbour.Shutdown();
            NjordHarbourSiter.Forget();
            NjordRole.Forget();
        }
    }

    /// <summary>
    /// Using the harbourmaster opens the shipwright's ledger instead of a store.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    public static class Njord_Trader_Interact_Harbour
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Held use and every other trader fall through to the game's own Interact untouched.
            if (hold || !NjordHarbourPrefab.IsHarbourmaster(__instance))
                return true;

            Player player = character as Player;
            // Another character's use of the harbourmaster is swallowed: it neither opens the
            // panel here nor reaches the store.
            if (player == null || player != Player.m_localPlayer)
            {
                __result = false;
                return false;
            }

            NjordShipwrightPanel.Open(__instance);
            // False tells the caller the interaction did nothing, and returning false skips the
            // game's store opening.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// So the prompt shows the harbour's name and a use key for the shipyard.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetHoverText")]
    public static class Njord_Trader_GetHoverText_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (!NjordHarbourPrefab.IsHarbourmaster(__instance)) return;
            // If localization fails, the bare vendor name is shown rather than an exception
            // breaking the hover.
            try
            {
                __result = Localization.instance.Localize(NjordHarbourPrefab.VendorName +
                    "\n[<color=yellow><b>$KEY_Use</b></color>] the shipyard");
            }
            catch { __result = NjordHarbourPrefab.VendorName; }
        }
    }

    [HarmonyPatch(typeof(Trader), "GetHoverName")]
    public static class Njord_Trader_GetHoverName_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (NjordHarbourPrefab.IsHarbourmaster(__instance))
                __result = NjordHarbourPrefab.VendorName;
        }
    }

    /// <summary>
    /// While the ledger is open, the store counts as visible, so whatever holds off
    /// while a store is open holds off for the ledger too.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    public static class Njord_StoreGui_IsVisible_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // Only forces true; when the panel is closed the game's own answer stands.
            if (NjordShipwrightPanel.IsOpen) __result = true;
        }
    }
}
