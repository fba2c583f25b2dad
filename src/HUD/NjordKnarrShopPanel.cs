/*
 * Draws the knarr stall window and runs its buy and price-setting flow. Open copies the ship's
 * saved prices into drafts and clears all per-visit state. Tick runs each frame: it closes the
 * stall when needed and matches seller answers to the outstanding buy by nonce. OnGUI draws the
 * buyer or builder body, then runs at most one queued click action. Clicks never act directly;
 * they store a closure in _pending. All state is static, so only one stall is ever open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Njord.Core;
using SharedUI;
using UnityEngine;
using Ware = Njord.Core.NjordKnarrShop.Ware;

namespace Njord.HUD
{
    /// <summary>Both faces of a moored knarr's stall: to a buyer, the standing prices of what the hold has, with a buy button per ware; to the builder, a price field per ware in the hold and an open/shut toggle. The draft prices refresh on each opening, a field left blank is not a ware on offer, and "shut" takes the stall from view whatever those draft prices hold.</summary>
    public static class NjordKnarrShopPanel
    {
        /// <summary>
        /// Window size in pixels, passed to NjordWindow together with the saved position getters.
        /// </summary>
        private const float Width = 560, Height = 560;
        /// <summary>Walking away from the knarr closes the stall.</summary>
        private const float CloseDistance = 12f;

        /// <summary>
        /// Non-null exactly while the stall is open; IsOpen and every guard in Tick and OnGUI read
        /// it.
        /// </summary>
        private static Ship _ship;
        private static readonly NjordWindow Window = new NjordWindow("KnarrShop", Width, Height, () => Plugin.KnarrShopWindowX, () => Plugin.KnarrShopWindowY);
        /// <summary>Which end of the counter we stand at, decided when the stall is opened and not otherwise.</summary>
        private static bool _builder;
        /// <summary>
        /// Status line handed to Window.Draw below the body; each buy, save, timeout or refusal
        /// overwrites it.
        /// </summary>
        private static string _message;
        /// <summary>
        /// Set by a click during drawing and run once by OnGUI after the window is drawn, so state
        /// changes never happen halfway through the rows.
        /// </summary>
        private static Action _pending;
        /// <summary>The typed count per ware, so switching to another row mid-count does not lose what had been typed.</summary>
        private static readonly Dictionary<Ware, string> _counts = new Dictionary<Ware, string>();
        /// <summary>Wares whose seller answered "price_changed", with the new unit price; it stands until the buyer presses through again at that price.</summary>
        private static readonly Dictionary<Ware, int> _amber = new Dictionary<Ware, int>();
        /// <summary>The builder's price drafts per ware, as typed.</summary>
        private static readonly Dictionary<Ware, string> _priceText = new Dictionary<Ware, string>();
        /// <summary>The buy awaiting an answer: its nonce, ware, count and when it was asked; <c>default</c> is "no buy out".</summary>
        private static (long Nonce, Ware Ware, int Count, float At) _waiting;
        /// <summary>
        /// The builder's open/shut toggle. It changes nothing on the ship until SavePrices sends
        /// it.
        /// </summary>
        private static bool _openDraft;

        public static bool IsOpen => _ship != null;

        public static void Open(Ship ship, bool builder)
        {
            // Only one of the two panels is shown at a time.
            if (NjordShipwrightPanel.IsOpen) NjordShipwrightPanel.Close();
            _ship = ship;
            _builder = builder;
            _message = null;
            _pending = null;
            _counts.Clear();
            _amber.Clear();
            // Clearing the pending buy and the last answer together keeps a reply from an earlier
            // visit from being matched to a new buy.
            _waiting = default;
            NjordKnarrClient.LastAnswer = default;
            _priceText.Clear();
            var prices = NjordKnarrShop.Prices(ship);
            _openDraft = prices.Open;
            // Drafts start as the saved prices, so a ware that is no longer in the hold keeps its
            // price on the next save.
            foreach (var p in prices.Prices) _priceText[p.Key] = p.Value.ToString(CultureInfo.InvariantCulture);
            Window.Open();
        }

        public static void Close()
        {
            // Closing is only signalled for a window that was actually open, so calling Close
            // twice is harmless.
            if (_ship != null) Window.Closing();
            _ship = null;
            _pending = null;
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // Closes on death, on walking more than CloseDistance away, on Escape, or when a game
            // menu opens.
            if (_ship == null || player == null || player.IsDead() || Vector3.Distance(_ship.transform.position, player.transform.position) > CloseDistance
                || Input.GetKeyDown(KeyCode.Escape) || NjordWindow.VanillaMenuOpen())
            { Close(); return; }

            var answer = NjordKnarrClient.LastAnswer;
            // The nonce must match, so an answer to an earlier, timed-out buy is ignored.
            if (_waiting.Nonce != 0 && answer.Answer != null && answer.Nonce == _waiting.Nonce)
            {
                var w = _waiting;
                // On success the amber price is dropped, and the message gives count and total,
                // e.g. 3 at 12 coins gives 36.
                if (answer.Answer.Ok) { _amber.Remove(w.Ware); _message = NjordText.L("njord_shop_bought", w.Count, answer.Answer.UnitPrice * w.Count); }
                else if (answer.Answer.Reason == "price_changed") { _amber[w.Ware] = answer.Answer.UnitPrice; _message = NjordKnarrShop.Reason.Words(answer.Answer.Reason, answer.Answer.UnitPrice); }
                else _message = NjordKnarrShop.Reason.Words(answer.Answer.Reason, answer.Answer.UnitPrice);
                _waiting = default;
            }
            else if (_waiting.Nonce != 0 && Time.time - _waiting.At > 10f)
            {
                _message = NjordText.L("njord_shop_no_answer");
                _waiting = default;
            }
        }

        public static void OnGUI()
        {
            if (!IsOpen) return;
            var custom = NjordShipName.Get(_ship);
            var title = NjordText.L(_builder ? "njord_shop_title_shop" : "njord_shop_title_wares",
                string.IsNullOrEmpty(custom) ? NjordShipyard.DisplayName(_ship.gameObject.name) : custom);
            var body = _builder ? (Action)DrawSeller : DrawBuyer;
            // A true return from Draw closes the stall. The pending action is then dropped by
            // Close rather than run.
            if (Window.Draw(title, null, body, _message)) { Close(); return; }

            if (_pending != null)
            {
                var action = _pending; _pending = null;
                // A throwing action is only logged, so one failed request cannot break the
                // window's drawing.
                try { action(); } catch (Exception e) { NjordDebug.Warn("[Shop] " + e.Message); }
            }
        }

        private static void DrawBuyer()
        {
            var player = Player.m_localPlayer;
            var coins = NjordTrade.Coins(player);
            var prices = NjordKnarrShop.Prices(_ship);
            var hold = NjordKnarrShop.Hold(_ship);
            GUILayout.Label(NjordText.L("njord_shop_your_coins", coins), GiltFrameTheme.Value);
            // A shut stall shows only the buyer's coins. An unmoored stall still lists its wares,
            // with a note.
            if (!prices.Open) { GUILayout.Label(NjordText.L("njord_shop_r_closed"), GiltFrameTheme.Note); return; }
            if (!NjordKnarrShop.IsMoored(_ship))
                GUILayout.Label(NjordText.L("njord_shop_under_way"), GiltFrameTheme.Note);

            // Records whose Id is already in NjordKnarrClient.Inbox are left out, so the owed
            // count and Collect button show only the rest.
            var owed = NjordKnarrShop.OwedTo(_ship, NjordKnarrClient.LocalId).Where(r => !NjordKnarrClient.Inbox.Contains(r.Id)).ToList();
            if (owed.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(NjordText.Count("njord_shop_owed", owed.Count), GiltFrameTheme.Header);
                if (GUILayout.Button(new GUIContent(NjordText.L("njord_shop_collect"), NjordText.L("njord_shop_collect_tip")), GiltFrameTheme.Primary, GUILayout.Width(120)))
                    _pending = () => NjordKnarrNet.Of(_ship)?.Claim();
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6);
            var any = false;
            foreach (var p in prices.Prices.OrderBy(p => DisplayName(p.Key)))
            {
                var inHold = NjordKnarrShop.InHold(hold, p.Key);
                // Only wares that both have a price and are in stock get a row; unpriced stock is
                // never shown to buyers.
                if (inHold <= 0) continue;
                any = true;
                var amber = _amber.TryGetValue(p.Key, out var amberPrice);
                // After a price_changed answer, the row shows and offers the seller's new price in
                // amber until a buy succeeds.
                var unit = amber ? amberPrice : p.Value;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{DisplayName(p.Key)}  x{inHold}", GiltFrameTheme.Value, GUILayout.Width(250));
                var prev = GUI.color;
                if (amber) GUI.color = new Color(1f, 0.72f, 0.2f);
                GUILayout.Label(NjordText.L("njord_shop_unit_price", unit), GiltFrameTheme.Value, GUILayout.Width(70));
                GUI.color = prev;
                if (!_counts.TryGetValue(p.Key, out var text)) text = "1";
                // A field of at most 4 characters. It starts at "1" and keeps its text per ware
                // across frames.
                _counts[p.Key] = GUILayout.TextField(text, 4, GiltFrameTheme.Field, GUILayout.Width(50));
                // The UI stays disabled while a buy awaits its answer.
                GUI.enabled = _waiting.Nonce == 0; // one ask at a time.
                if (GUILayout.Button(NjordText.L(amber ? "njord_shop_confirm" : "njord_ui_buy"), GiltFrameTheme.Button, GUILayout.Width(90)))
                {
                    var count = ParseCount(_counts[p.Key], inHold);
                    // The unit price shown at click time is captured, so the request carries
                    // exactly the price the buyer saw.
                    var seen = unit;
                    _pending = () => SendDeal(p.Key, count, seen);
                }
                // Reset so the following rows and the Save or Close controls are not drawn
                // disabled.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (!any) GUILayout.Label(NjordText.L("njord_shop_nothing"), GiltFrameTheme.Note);
        }

        private static void SendDeal(Ware ware, int count, int unitSeen)
        {
            var net = NjordKnarrNet.Of(_ship);
            var player = Player.m_localPlayer;
            if (net == null || player == null) return;
            var coins = NjordTrade.Coins(player);
            // A local check before asking. For example, 3 at 12 with 30 coins shows "too dear"
            // with 36 and 30, and nothing is sent.
            if (coins < unitSeen * count)
            { _message = NjordText.L("njord_shop_too_dear", unitSeen * count, coins); return; }
            var nonce = NjordKnarrClient.NewNonce();
            // Recording the nonce before sending means a fast answer can still be matched in Tick.
            _waiting = (nonce, ware, count, Time.time);
            _message = NjordText.L("njord_shop_asking");
            net.RequestDeal(new NjordKnarrShop.Deal
            {
                Nonce = nonce, Buyer = NjordKnarrClient.LocalId, Prefab = ware.Prefab, Quality = ware.Quality,
                Count = count, UnitPriceSeen = unitSeen, CoinsHave = coins
            });
        }

        private static int ParseCount(string text, int max)
        {
            // Text that is not a number buys 1. Otherwise the count is kept between 1 and the
            // hold's stock: "0" gives 1, and "50" with 7 in the hold gives 7.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return 1;
            return Mathf.Clamp(n, 1, Mathf.Max(1, max));
        }

        private static void DrawSeller()
        {
            var hold = NjordKnarrShop.Hold(_ship);
            GUILayout.BeginHorizontal();
            // The label follows the draft state, so it reads "open" or "shut" as the toggle is
            // clicked.
            _openDraft = GUILayout.Toggle(_openDraft, "  " + NjordText.L(_openDraft ? "njord_shop_open" : "njord_shop_shut"), GiltFrameTheme.Value);
            GUILayout.EndHorizontal();
            GUILayout.Label(NjordText.L("njord_shop_price_hint"), GiltFrameTheme.Note);
            GUILayout.Space(6);

            // What the hold holds right now, one row per ware, coins excepted. A standing price for a ware that has since run out is still saved all the same.
            var sellable = new List<Ware>();
            if (hold != null)
                foreach (var item in hold.GetAllItems())
                {
                    var ware = Ware.Of(item);
                    // Each ware gets one row even if it fills several slots. Coins themselves are
                    // never offered.
                    if (!string.IsNullOrEmpty(ware.Prefab) && !sellable.Contains(ware) && ware.Prefab != "Coins") sellable.Add(ware);
                }

            if (sellable.Count == 0)
                GUILayout.Label(NjordText.L("njord_shop_hold_empty"), GiltFrameTheme.Note);
            foreach (var ware in sellable.OrderBy(DisplayName))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{DisplayName(ware)}  x{NjordKnarrShop.InHold(hold, ware)}", GiltFrameTheme.Value, GUILayout.Width(300));
                if (!_priceText.TryGetValue(ware, out var t)) t = "";
                // A price field of up to 6 characters. A blank or invalid field is dropped on
                // save.
                _priceText[ware] = GUILayout.TextField(t, 6, GiltFrameTheme.Field, GUILayout.Width(80));
                GUILayout.Label(NjordText.L("njord_shop_coins"), GiltFrameTheme.Note);
                GUILayout.EndHorizontal();
            }

            // Saving goes through _pending, so it runs after the window is drawn, like a buy.
            if (GUILayout.Button(NjordText.L("njord_shop_save"), GiltFrameTheme.Primary, GUILayout.Width(200))) _pending = SavePrices;
        }

        private static void SavePrices()
        {
            var d = new NjordKnarrShop.PriceList { Open = _openDraft };
            // Only positive whole numbers become prices, so blank, zero, negative or garbled
            // drafts mean "not on offer".
            foreach (var p in _priceText)
                if (int.TryParse(p.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0) d.Prices[p.Key] = n;
            NjordKnarrNet.Of(_ship)?.RequestSetPrices(NjordKnarrClient.LocalId, d);
            // An open save reports how many wares are priced; a shut save only says the stall is
            // shut.
            _message = d.Open ? NjordText.Count("njord_shop_saved", d.Prices.Count) : NjordText.L("njord_shop_saved_shut");
        }

        /// <summary>The prefab's localized item name, falling back to the prefab name, with quality above 1 marked in stars.</summary>
        private static string DisplayName(Ware w)
        {
            var name = w.Prefab;
            try
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(w.Prefab);
                var loc = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                if (!string.IsNullOrEmpty(loc)) name = Localization.instance.Localize(loc);
            }
            catch { }
            if (w.Quality <= 1) return name;
            // Quality 3 becomes "Name (**)": one star per level above 1.
            return name + " (" + new string('*', w.Quality - 1) + ")";
        }
    }
}
