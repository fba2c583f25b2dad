/*
 * Reroutes trader and container behaviour through Harmony. A trader recognised as the
 * harbourmaster opens the Shipwright panel and shows her own name and prompt, and any trader near
 * a docked knarr also offers to sell its trade goods on alt-use. The knarr's hold is a container
 * with two uses: alt-use opens a shop panel for the builder, or for anyone while the shop is open,
 * and access checks then lock everyone but the builder out of the hold. Other postfixes hook
 * scene, object database, player spawn and localization setup to register the knarr and trade
 * content, and make either open Njord panel count as an open store.
 */
using UnityEngine;
using HarmonyLib;
using Njord.Core;
using Njord.HUD;

namespace Njord.Patches
{
    // -----------------------------------------------------------------------
    // The Harbourmaster is a Trader prefab. These patches give her the
    // Shipwright panel instead of the vanilla store.
    // -----------------------------------------------------------------------

    // The USE gesture opens the Shipwright panel rather than the trader's wares.
    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    public static class Njord_Trader_Interact_Harbour
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Hold-repeat and ordinary traders go straight to vanilla. The alt flag is not read
            // here, so plain use and alt-use are treated the same by this prefix.
            if (hold || !NjordHarbourPrefab.IsHarbourmaster(__instance))
            {
                return true;                                 // everyone else
            }

            // Anyone who is not the local player gets a false result and the original is skipped,
            // so vanilla never opens its store for them either.
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                __result = false;                            // an NPC cannot drive a refit
                return false;
            }

            // The panel receives the trader itself. The original is skipped, so the vanilla store
            // window never opens for her.
            NjordShipwrightPanel.Open(__instance);
            __result = false;                                // prompt handled
            return false;
        }
    }

    // Her name and the shipyard prompt.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    public static class Njord_Trader_GetHoverText_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (!NjordHarbourPrefab.IsHarbourmaster(__instance))
            {
                return;
            }
            try
            {
                // The vanilla hover text is replaced outright, not appended to. Localize turns
                // $KEY_Use into the bound key's label.
                __result = Localization.instance.Localize(
                    NjordHarbourPrefab.VendorName + "\n[<color=yellow><b>$KEY_Use</b></color>] the shipyard");
            }
            catch
            {
                // If localization throws, for example because Localization.instance is still null,
                // the prompt falls back to the bare name.
                __result = NjordHarbourPrefab.VendorName;
            }
        }
    }

    // Her name as the hover name; it falls through untouched for every other character.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverName))]
    public static class Njord_Trader_GetHoverName_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (NjordHarbourPrefab.IsHarbourmaster(__instance))
            {
                __result = NjordHarbourPrefab.VendorName;
            }
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    public static class Njord_StoreGui_IsVisible_Harbour
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // This can only turn a false into true; with no Njord panel open, vanilla's answer
            // stands unchanged.
            if (NjordShipwrightPanel.IsOpen || NjordKnarrShopPanel.IsOpen)
            {
                __result = true;                             // an open Njord panel counts as an open store
            }
        }
    }

    // -----------------------------------------------------------------------
    // Prefab registration.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class Njord_ZNetScene_Awake_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            // As a postfix, both registrations run after vanilla's Awake has set up the scene
            // instance they receive.
            NjordKnarr.EnsureRegistered(__instance);
            NjordTrade.EnsureRegistered(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class Njord_ObjectDB_Awake_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            // Trade items are registered from both Awake and CopyOtherDB, so they are present
            // whichever of the two fills this database.
            NjordTrade.RegisterInObjectDB(__instance);
            NjordKnarr.AddToHammer();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    public static class Njord_ObjectDB_CopyOtherDB_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            NjordTrade.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class Njord_Player_OnSpawned_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player's spawn adds the knarr to the hammer; remote players spawning
            // have no effect here.
            if (__instance == Player.m_localPlayer)
            {
                NjordKnarr.AddToHammer();
            }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    public static class Njord_Localization_SetupLanguage_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Localization __instance)
        {
            // Running after SetupLanguage means the knarr's words are added once vanilla has
            // loaded the chosen language.
            NjordKnarr.AddWords(__instance);
        }
    }

    // -----------------------------------------------------------------------
    // The knarr's hold is a Container on the boat; it is sized before the
    // container wakes up.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    public static class Njord_Container_Awake_Knarr
    {
        [HarmonyPrefix]
        public static void Prefix(Container __instance)
        {
            // This prefix runs for every container that wakes, not only the knarr's hold; nothing
            // is filtered here, so any filtering is up to SizeHold.
            NjordKnarr.SizeHold(__instance);
        }
    }

    // -----------------------------------------------------------------------
    // The shop is a second mode of the same structure, reached through the
    // alt-use form of the gesture.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class Njord_Container_GetHoverText_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance, ref string __result)
        {
            // With the shop disabled, or on any container that is not a knarr's, the hover text is
            // left exactly as vanilla built it.
            if (!NjordKnarrShop.Enabled || !NjordKnarr.IsKnarr(__instance))
            {
                return;
            }
            Ship ship = __instance.GetComponentInParent<Ship>();
            long me = NjordKnarrClient.LocalId;

            string verb;
            // The builder always gets a line, reading "(open)" or "set up" depending on the shop
            // state. Other players get a line only while the shop is open, and no line at all when
            // it is closed.
            if (NjordKnarrShop.IsBuilder(ship, me))
            {
                verb = NjordKnarrShop.IsOpen(ship) ? "her shop (open)" : "set up her shop";
            }
            else if (NjordKnarrShop.IsOpen(ship))
            {
                verb = "browse her wares";
            }
            else
            {
                return;
            }
            try
            {
                // The line is appended to vanilla's chest text. A localization failure is
                // swallowed, so the hover keeps showing the vanilla part.
                __result += Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + verb);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class Njord_Container_Interact_Knarr
    {
        [HarmonyPrefix]
        public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold-repeat, a disabled shop, non-knarr containers and anyone other than the local
            // player all keep vanilla chest behaviour.
            if (hold || !NjordKnarrShop.Enabled || !NjordKnarr.IsKnarr(__instance)
                || character != Player.m_localPlayer)
            {
                return true;
            }

            Ship ship = __instance.GetComponentInParent<Ship>();
            bool builder = NjordKnarrShop.IsBuilder(ship, NjordKnarrClient.LocalId);
            bool open = NjordKnarrShop.IsOpen(ship);

            // Alt-use by the builder, or by anyone while the shop is open, opens the shop panel.
            // The builder flag tells the panel which side to show.
            if (alt && (builder || open))
            {
                NjordKnarrShopPanel.Open(ship, builder);     // her SHOP mode
                __result = true;                             // no chest window
                return false;
            }
            // Plain use by a non-builder while the shop is open is refused with a hint, and no
            // chest opens. A closed shop, or the builder using it without alt, falls through to
            // the normal chest.
            if (open && !builder)
            {
                character.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(
                        "Her hold is her trader's while the shop is open: " +
                        "[$KEY_AltPlace + $KEY_Use] to browse her wares."), 0, null, false);
                __result = true;
                return false;
            }
            return true;                                     // normal chest
        }
    }

    // -----------------------------------------------------------------------
    // While the shop is open, only the builder may access the hold.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    public static class Njord_Container_CheckAccess_Knarr
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            // This postfix only narrows access: it returns early when vanilla already denied
            // access, so it never grants access that vanilla refused.
            if (!__result || !NjordKnarr.IsKnarr(__instance))
            {
                return;
            }
            Ship ship = __instance.GetComponentInParent<Ship>();
            // For example, while the shop is open, a player who would normally have access but is
            // not the builder is turned away; once the shop closes, vanilla's answer applies
            // again.
            if (NjordKnarrShop.IsOpen(ship) && !NjordKnarrShop.IsBuilder(ship, playerID))
            {
                __result = false;
            }
        }
    }

    // -----------------------------------------------------------------------
    // `[$KEY_AltPlace] + $KEY_Use` on a trader sells the trade goods of the
    // knarr docked near her.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    [HarmonyPriority(Priority.Low)]
    public static class Njord_Trader_GetHoverText_Trade
    {
        /// <summary>
        /// Low priority makes this postfix run after the harbourmaster postfix, so the sell line is
        /// appended to her replaced text as well as to ordinary traders' text.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Trader __instance, ref string __result)
        {
            if (!NjordTrade.Enabled)
            {
                return;
            }
            int n, coins;
            // A null result means no knarr is near, and the crate and coin counts are ignored.
            if (NjordTrade.KnarrNear(__instance.transform.position, out n, out coins) == null)
            {
                return;
            }
            try
            {
                // For example, n = 3 and coins = 120 render as "(3 crates, 120 coins)"; n = 1
                // drops the plural s.
                __result += Localization.instance.Localize(string.Format(
                    "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] sell the Knarr's trade goods ({0} crate{1}, {2} coins)",
                    n, n == 1 ? "" : "s", coins));
            }
            catch { }
        }
    }

    /// <summary>
    /// High priority places this prefix ahead of the default-priority harbourmaster prefix on the
    /// same method.
    /// </summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    [HarmonyPriority(Priority.High)]
    public static class Njord_Trader_Interact_Trade
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only the alt form of use by the local player is claimed here; every other use passes
            // on unchanged.
            if (hold || !alt || !NjordTrade.Enabled || character != Player.m_localPlayer)
            {
                return true;
            }
            int n, coins;
            NjordKnarrNet knarr = NjordKnarrNet.Of(NjordTrade.KnarrNear(__instance.transform.position, out n, out coins));
            // With no knarr near, or one carrying zero crates, this prefix steps aside, and the
            // harbourmaster prefix or vanilla handles the use.
            if (knarr == null || n == 0)
            {
                return true;
            }
            // The sale is requested through the knarr's net component, and the trader's position
            // is passed along with the request.
            knarr.RequestSell(__instance.transform.position);
            __result = true;                                 // no StoreGui, no vanilla Trade row
            return false;
        }
    }
}
