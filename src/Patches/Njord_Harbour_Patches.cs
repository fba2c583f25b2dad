/*
 * Hooks the game's trader, container, store, scene, object database, localisation and network
 * teardown so the harbour and knarr features take part in vanilla flows. Using a harbourmaster
 * trader opens the shipwright panel, and alt-use on any trader with a knarr nearby asks that
 * knarr's network component to sell its cargo. On a knarr, the hold's hover text, Interact and
 * CheckAccess all use the same two tests, whether the shop is open and whether the player is its
 * builder, so what is shown matches what is allowed. The registration patches run on scene,
 * database, spawn and language setup, and ZNet teardown closes the panels and resets the
 * subsystems.
 */
using HarmonyLib;
using Njord.Core;
using Njord.HUD;
using UnityEngine;

namespace Njord.Patches
{
    // =====================================================================
    // Safety — harbour panels and state are released on disconnect.
    // =====================================================================

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    public static class Njord_ZNet_OnDestroy_Harbour
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // Order is UI first, then the knarr, harbour, capsize, upkeep and tame subsystems, and last
            // the cached harbour siter and role; as a prefix this all runs before ZNet's own
            // OnDestroy body.
            NjordShipwrightPanel.Close();
            NjordKnarrShopPanel.Close();
            NjordFirstBoat.Shutdown();
            NjordHarbour.Shutdown();
            NjordCapsize.Shutdown();
            NjordBoatUpkeep.Reset();
            NjordTames.Shutdown();
            NjordHarbourSiter.Forget();
            NjordRole.Forget();
        }
    }

    // =====================================================================
    // The harbourmaster's Interact is taken over and opens the shipwright
    // panel for the local player.
    // =====================================================================

    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    public static class Njord_Trader_Interact_Harbour
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Held presses and traders that are not harbourmasters go to vanilla; alt is not
            // checked here, so plain and alt presses on a harbourmaster are handled alike.
            if (hold || !NjordHarbourPrefab.IsHarbourmaster(__instance)) return true;
            // A non-player or a remote player still has the vanilla trade skipped and gets false,
            // so only the local player can open the panel.
            if (!(character is Player p) || p != Player.m_localPlayer) { __result = false; return false; }
            NjordShipwrightPanel.Open(__instance);
            // The original is skipped, so the shipwright panel takes the place of the vanilla
            // store window.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    public static class Njord_Trader_GetHoverText_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (!NjordHarbourPrefab.IsHarbourmaster(__instance)) return;
            try
            {
                // The harbourmaster's hover is replaced, not appended to: vendor name, then the
                // localised use-key hint, then the shipyard label.
                __result = NjordHarbourPrefab.VendorName
                    + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ")
                    + NjordText.L("njord_hover_shipyard");
            }
            catch { __result = NjordHarbourPrefab.VendorName; }
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverName))]
    public static class Njord_Trader_GetHoverName_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (NjordHarbourPrefab.IsHarbourmaster(__instance)) __result = NjordHarbourPrefab.VendorName;
        }
    }

    // ---------------------------------------------------------------------
    // StoreGui reports itself visible while one of the panels is open.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    public static class Njord_StoreGui_IsVisible_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // This only ever sets the result to true; with both panels closed the vanilla answer
            // is left as it is.
            if (NjordShipwrightPanel.IsOpen || NjordKnarrShopPanel.IsOpen) __result = true;
        }
    }

    // =====================================================================
    // Knarr and trade prefabs are registered with ZNetScene.
    // =====================================================================

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class Njord_ZNetScene_Awake_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            NjordKnarr.EnsureRegistered(__instance);
            NjordTrade.EnsureRegistered(__instance);
        }
    }

    // Trade items are registered in ObjectDB on Awake and again on
    // CopyOtherDB; the knarr is added to the hammer on Awake.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class Njord_ObjectDB_Awake_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            NjordTrade.RegisterInObjectDB(__instance);
            NjordKnarr.AddToHammer();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    public static class Njord_ObjectDB_CopyOtherDB_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance) => NjordTrade.RegisterInObjectDB(__instance);
    }

    // When the local player spawns, the knarr is added to the hammer again.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class Njord_Player_OnSpawned_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player's spawn re-adds the knarr; other players spawning in the world
            // are ignored.
            if (__instance == Player.m_localPlayer) NjordKnarr.AddToHammer();
        }
    }

    // =====================================================================
    // The knarr's words are added whenever a language is set up.
    // =====================================================================

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    public static class Njord_Localization_SetupLanguage_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Localization __instance, string language)
            => NjordKnarr.AddWords(__instance);
    }

    // =====================================================================
    // The knarr's hold is sized before the container wakes.
    // =====================================================================

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    public static class Njord_Container_Awake_Knarr
    {
        [HarmonyPrefix]
        public static void Prefix(Container __instance) => NjordKnarr.SizeHold(__instance);
    }

    // =====================================================================
    // Knarr hover text gets an extra line for the shop.
    // =====================================================================

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class Njord_Container_GetHoverText_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance, ref string __result)
        {
            // With the shop feature off or a container that is not a knarr, the hover text is left
            // unchanged.
            if (!NjordKnarrShop.Enabled || !NjordKnarr.IsKnarr(__instance)) return;
            Ship ship = __instance.GetComponentInParent<Ship>();
            long me = NjordKnarrClient.LocalId;
            string verb;
            // The builder always gets a line, open or setup depending on shop state; anyone else
            // gets browse only while the shop is open, and with a closed shop they get no extra
            // line.
            if (NjordKnarrShop.IsBuilder(ship, me))       verb = NjordText.L(NjordKnarrShop.IsOpen(ship) ? "njord_hover_shop_open" : "njord_hover_shop_setup");
            else if (NjordKnarrShop.IsOpen(ship))         verb = NjordText.L("njord_hover_browse");
            else return;
            // If localisation throws, the vanilla hover text is kept as it was.
            try { __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + verb; } catch { }
        }
    }

    // ---------------------------------------------------------------------
    // Alt-use opens the shop panel; an open shop's hold is locked to
    // everyone but its builder.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class Njord_Container_Interact_Knarr
    {
        [HarmonyPrefix]
        public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Held presses, a disabled shop feature, containers that are not knarrs and characters
            // other than the local player all use vanilla Interact.
            if (hold || !NjordKnarrShop.Enabled || !NjordKnarr.IsKnarr(__instance) || character != Player.m_localPlayer) return true;
            Ship ship = __instance.GetComponentInParent<Ship>();
            bool builder = NjordKnarrShop.IsBuilder(ship, NjordKnarrClient.LocalId);
            bool open = NjordKnarrShop.IsOpen(ship);
            // Alt-use opens the panel in builder mode for the builder, or in browse mode for
            // anyone else while the shop is open; a non-builder's alt-use on a closed shop falls
            // through to the vanilla hold.
            if (alt && (builder || open)) { NjordKnarrShopPanel.Open(ship, builder); __result = true; return false; }
            // A plain press by a non-builder on an open shop shows the locked message with the
            // alt-use keys and reports success without opening the hold.
            if (open && !builder)
            {
                character.Message(MessageHud.MessageType.Center,
                    NjordText.L("njord_hover_hold_locked", Localization.instance.Localize("[$KEY_AltPlace + $KEY_Use]")));
                __result = true; return false;
            }
            // The builder's plain press, or anyone's plain press while the shop is closed, opens
            // the hold as usual.
            return true;
        }
    }

    // =====================================================================
    // The same rule applies to container access checks.
    // =====================================================================

    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    public static class Njord_Container_CheckAccess_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            // This can only narrow access: a vanilla denial is never overturned, and containers
            // that are not knarrs are untouched.
            if (!__result || !NjordKnarr.IsKnarr(__instance)) return;
            Ship ship = __instance.GetComponentInParent<Ship>();
            // Unlike the Interact prefix, this does not check NjordKnarrShop.Enabled and applies
            // to any playerID, not just the local one.
            if (NjordKnarrShop.IsOpen(ship) && !NjordKnarrShop.IsBuilder(ship, playerID)) __result = false;
        }
    }

    // =====================================================================
    // Trading. Alt-use on a trader with a knarr nearby sells its cargo.
    // =====================================================================

    // Low priority: this appends a line to whatever hover text the trader
    // already has.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    [HarmonyPriority(Priority.Low)]
    public static class Njord_Trader_GetHoverText_Trade
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (!NjordTrade.Enabled) return;
            int n, gold;
            // KnarrNear reports the cargo count n and its gold value for a knarr near the trader;
            // with none, no sell line is added.
            if (NjordTrade.KnarrNear(__instance.transform.position, out n, out gold) == null) return;
            try
            {
                // On a harbourmaster this lands after the replaced shipyard hover, because
                // low-priority postfixes run after the default-priority one.
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                    + NjordText.Count("njord_hover_sell", n, gold, NjordText.L("njord_knarr"));
            }
            catch { }
        }
    }

    /// <summary>
    /// High priority puts this prefix ahead of the default-priority harbourmaster prefix on the
    /// same method.
    /// </summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    [HarmonyPriority(Priority.High)]
    public static class Njord_Trader_Interact_Trade
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only the local player's alt presses that are not held are considered.
            if (hold || !alt || !NjordTrade.Enabled || character != Player.m_localPlayer) return true;
            int n, gold;
            NjordKnarrNet net = NjordKnarrNet.Of(NjordTrade.KnarrNear(__instance.transform.position, out n, out gold));
            // No knarr, no NjordKnarrNet on it, or an empty hold (n == 0) returns true, so the
            // next prefix and vanilla get the press; on a harbourmaster that opens the shipwright
            // panel.
            if (net == null || n == 0) return true;
            // The sale is requested with the trader's position and the vanilla trade is skipped.
            net.RequestSell(__instance.transform.position);
            __result = true;
            return false;
        }
    }
}
