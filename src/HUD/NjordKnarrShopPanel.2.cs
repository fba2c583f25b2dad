/*
 * Runs one IMGUI panel for a ship's shop, in one of two modes: a seller mode that edits prices and
 * an open flag, or a buyer mode that buys from her hold. Open resets every static field and copies
 * her current prices into the editable draft. Tick runs each frame: it closes the panel on
 * distance, death or Esc, and matches a network answer to the deal awaiting one. OnGUI draws the
 * window, and only after drawing does it run the single queued button action. All state is static,
 * so one panel exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Njord.Core;
using UnityEngine;

namespace Njord.HUD
{
    // Her hold and her prices, one panel, two faces: her owner sets what she
    // sells and for how much; anyone sees what she has and buys.
    public static class NjordKnarrShopPanel
    {
        private const float Width = 560f;
        private const float Height = 560f;
        /// <summary>
        /// Distance in world units between ship and player beyond which Tick closes the panel.
        /// </summary>
        private const float CloseDistance = 12f;

        /// <summary>
        /// A non-null _ship is what IsOpen means; Close nulls it to end the session.
        /// </summary>
        private static Ship _ship;
        /// <summary>
        /// Set only in Open, this picks DrawSeller over DrawBuyer for the whole session.
        /// </summary>
        private static bool _builder;
        private static Rect _rect;
        private static Vector2 _scroll;

        // What the panel shows back: the last message, and the press waiting
        // to run once the window has been drawn.
        private static string _message;
        /// <summary>
        /// Holds at most one press, so a second press in the same frame replaces the first. OnGUI
        /// clears it before invoking, so an action that throws is not run again.
        /// </summary>
        private static Action _pending;

        // Buyer side: amounts typed, and the deal sent and not yet answered.
        private static readonly Dictionary<NjordKnarrShop.Ware, string> _counts = new Dictionary<NjordKnarrShop.Ware, string>();
        /// <summary>
        /// A unit price the ship sent back with "price_changed". While a ware has an entry here,
        /// its row shows that price in amber, its button reads Confirm, and the next deal for it is
        /// sent at this price.
        /// </summary>
        private static readonly Dictionary<NjordKnarrShop.Ware, int> _amber = new Dictionary<NjordKnarrShop.Ware, int>();
        /// <summary>
        /// A Nonce of 0 means no deal is outstanding, and while it is nonzero every Buy button is
        /// disabled. At is the Time.time of sending, used by the ten-second timeout in Tick.
        /// </summary>
        private static (long Nonce, NjordKnarrShop.Ware Ware, int Count, float At) _waiting;

        // Builder side: the draft of her prices, the open toggle.
        private static readonly Dictionary<NjordKnarrShop.Ware, string> _priceText = new Dictionary<NjordKnarrShop.Ware, string>();
        /// <summary>
        /// The open flag as toggled in the seller view; SavePrices sends it.
        /// </summary>
        private static bool _openDraft;

        public static bool IsOpen { get { return _ship != null; } }

        /// <summary>
        /// Clears everything from any earlier session, seeds the price draft from her saved prices
        /// and centres the window. On a 1920×1080 screen the 560-square rect starts at (680, 260).
        /// </summary>
        public static void Open(Ship ship, bool builder)
        {
            _ship = ship;
            _builder = builder;
            _scroll = Vector2.zero;
            _message = null;
            _pending = null;
            _counts.Clear();
            _amber.Clear();
            _waiting = default((long, NjordKnarrShop.Ware, int, float));

            // A leftover answer from before better not count as this session's.
            NjordKnarrClient.LastAnswer = default((long, NjordKnarrShop.Answer));

            // Prices are written with the invariant culture, matching the invariant parse in
            // SavePrices, so an untouched field reads back as the same number.
            _priceText.Clear();
            NjordKnarrShop.PriceList books = NjordKnarrShop.Prices(ship);
            _openDraft = books.Open;
            foreach (var kv in books.Prices)
                _priceText[kv.Key] = kv.Value.ToString(CultureInfo.InvariantCulture);

            _rect = new Rect(
                (Screen.width - Width) * 0.5f,
                (Screen.height - Height) * 0.5f,
                Width,
                Height);
        }

        public static void Close()
        {
            // Dropping _pending as well means a press queued in the closing frame is never run.
            _ship = null;
            _pending = null;
        }

        // She is gone, the player is dead or walked away, or Esc was pressed:
        // the panel goes down.
        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            if (_ship == null || p == null || p.IsDead()
                || Vector3.Distance(_ship.transform.position, p.transform.position) > CloseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Her answer to the deal waiting, matched by nonce.
            (long Id, NjordKnarrShop.Answer Ans) last = NjordKnarrClient.LastAnswer;
            // The Id must equal the nonce that was sent, so an answer to any other deal leaves
            // _waiting untouched.
            if (_waiting.Nonce != 0 && last.Ans != null && last.Id == _waiting.Nonce)
            {
                if (last.Ans.Ok)
                {
                    // Paid for: the amber quote goes.
                    _amber.Remove(_waiting.Ware);
                    // The total is the answered unit price times the count asked for: 3 at 12
                    // reads "Bought 3 for 36 coins."
                    _message = string.Format("Bought {0} for {1} coins.", _waiting.Count, last.Ans.UnitPrice * _waiting.Count);
                }
                else if (last.Ans.Reason == "price_changed")
                {
                    // Stores her new unit price for the ware, so DrawBuyer shows it in amber and a
                    // Confirm press sends it as the price seen.
                    _amber[_waiting.Ware] = last.Ans.UnitPrice;
                    _message = NjordKnarrShop.Reason.Words(last.Ans.Reason, last.Ans.UnitPrice);
                }
                else _message = NjordKnarrShop.Reason.Words(last.Ans.Reason, last.Ans.UnitPrice);
                // Resetting the nonce to 0 re-enables the Buy buttons.
                _waiting = default((long, NjordKnarrShop.Ware, int, float));
            }

            // No answer in time: write it off so buying is possible again.
            else if (_waiting.Nonce != 0 && Time.time - _waiting.At > 10f)
            {
                _message = "She did not answer. Nothing was taken from you; try again.";
                _waiting = default((long, NjordKnarrShop.Ware, int, float));
            }
        }

        public static void OnGUI()
        {
            if (!IsOpen) return;
            SharedUI.GiltFrameTheme.EnsureBuilt(SharedUI.GiltFrameTheme.Gold, 1.0f, 0, 0);

            string shipName = NjordShipName.Get(_ship);
            string vessel = NjordShipyard.DisplayName(_ship.gameObject.name);
            // The title falls back to the vessel's display name when she has no name of her own.
            SharedUI.GiltFrameTheme.DrawWindow(_rect,
                (string.IsNullOrEmpty(shipName) ? vessel + ": " + (_builder ? "her shop" : "her wares")
                : shipName + ": " + (_builder ? "her shop" : "her wares")));

            GUILayout.BeginArea(SharedUI.GiltFrameTheme.Body(_rect));
            GUILayout.BeginVertical();
            if (_builder) DrawSeller(); else DrawBuyer();
            if (!string.IsNullOrEmpty(_message))
            {
                GUILayout.Space(4f);
                GUILayout.Label(_message, SharedUI.GiltFrameTheme.Key);
            }
            GUILayout.EndVertical();
            GUILayout.EndArea();
            GUI.Label(SharedUI.GiltFrameTheme.FooterLine(_rect), "Esc closes.", SharedUI.GiltFrameTheme.Footer);

            // Running the press after EndArea keeps the GUILayout begin/end pairs balanced even if
            // the action throws; a failure is logged and the panel stays up.
            if (_pending != null)
            {
                Action press = _pending;
                _pending = null;
                try { press(); } catch (Exception e) { NjordDebug.Warn("[Shop] " + e.Message); }
            }
        }

        private static void DrawBuyer()
        {
            int coins = NjordTrade.Coins(Player.m_localPlayer);
            NjordKnarrShop.PriceList books = NjordKnarrShop.Prices(_ship);
            Inventory hold = NjordKnarrShop.Hold(_ship);

            GUILayout.Label(string.Format("Your coins: {0}", coins), SharedUI.GiltFrameTheme.Value);
            // A shut shop shows only the coin count and this note; the collect row and the wares
            // are not drawn.
            if (!books.Open)
            {
                GUILayout.Label("Her shop is shut.", SharedUI.GiltFrameTheme.Note);
                return;
            }
            // This is only a note, and the wares below are still listed with live buttons.
            if (!NjordKnarrShop.IsMoored(_ship))
                GUILayout.Label("She is under way: she sells only while moored.", SharedUI.GiltFrameTheme.Note);

            // Deals owed to this player and not yet collected.
            List<NjordKnarrShop.OwedRow> credit = NjordKnarrShop.OwedTo(_ship, NjordKnarrClient.LocalId)
                .Where(r => !NjordKnarrClient.Inbox.Contains(r.Id)).ToList();
            // Rows whose Id is already in NjordKnarrClient.Inbox are filtered out before counting.
            // Collect asks her net component to Claim, and does nothing if she has none.
            if (credit.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("{0} deal{1} waiting for you to collect.", credit.Count, credit.Count == 1 ? "" : "s"), SharedUI.GiltFrameTheme.Header);
                if (GUILayout.Button("Collect", SharedUI.GiltFrameTheme.Primary, GUILayout.Width(120f)))
                    _pending = () => NjordKnarrNet.Of(_ship)?.Claim();
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6f);
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            bool any = false;
            // Rows come from her price list, sorted by shown name; a priced ware she holds none of
            // is skipped.
            foreach (var kv in books.Prices.OrderBy(p => DisplayName(p.Key)))
            {
                int have = NjordKnarrShop.InHold(hold, kv.Key);
                if (have <= 0) continue;
                any = true;
                bool amber = _amber.TryGetValue(kv.Key, out int asked);
                int unit = amber ? asked : kv.Value;

                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("{0}  x{1}", DisplayName(kv.Key), have), SharedUI.GiltFrameTheme.Value, GUILayout.Width(250f));
                Color was = GUI.color;
                if (amber) GUI.color = new Color(1f, 0.72f, 0.2f);
                GUILayout.Label(string.Format("{0} c", unit), SharedUI.GiltFrameTheme.Value, GUILayout.Width(70f));
                GUI.color = was;
                // A ware with no typed amount starts at "1", and the field takes at most four
                // characters.
                if (!_counts.TryGetValue(kv.Key, out string text)) text = "1";
                _counts[kv.Key] = GUILayout.TextField(text, 4, SharedUI.GiltFrameTheme.Field, GUILayout.Width(50f));
                // While a deal awaits its answer every Buy button is greyed out; GUI.enabled is
                // restored right after, so later controls draw enabled.
                GUI.enabled = _waiting.Nonce == 0;
                if (GUILayout.Button(amber ? "Confirm" : "Buy", SharedUI.GiltFrameTheme.Button, GUILayout.Width(90f)))
                {
                    // Ware, count and shown price are fixed at press time, so the closure sends
                    // what this row showed even if the field changes before OnGUI runs it.
                    NjordKnarrShop.Ware ware = kv.Key;
                    int count = ParseCount(_counts[kv.Key], have);
                    int seen = unit;
                    _pending = () => SendDeal(ware, count, seen);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (!any) GUILayout.Label("Nothing she sells is in her hold.", SharedUI.GiltFrameTheme.Note);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Checks coins locally before asking; for example, 4 at 25 needs 100 coins. The deal
        /// carries the unit price the player saw and their coin count. Storing the nonce and time
        /// in _waiting locks the Buy buttons until Tick matches an answer or times it out.
        /// </summary>
        private static void SendDeal(NjordKnarrShop.Ware ware, int count, int unitSeen)
        {
            NjordKnarrNet client = NjordKnarrNet.Of(_ship);
            Player p = Player.m_localPlayer;
            // With no net component or no local player, nothing is sent and no message is shown.
            if (client == null || p == null) return;
            int coins = NjordTrade.Coins(p);
            if (coins < unitSeen * count)
            {
                _message = string.Format("That is {0} coins; you have {1}.", unitSeen * count, coins);
                return;
            }
            long nonce = NjordKnarrClient.NewNonce();
            _waiting = (nonce, ware, count, Time.time);
            _message = "Asking her...";
            client.RequestDeal(new NjordKnarrShop.Deal
            {
                Nonce = nonce,
                Buyer = NjordKnarrClient.LocalId,
                Prefab = ware.Prefab,
                Quality = ware.Quality,
                Count = count,
                UnitPriceSeen = unitSeen,
                CoinsHave = coins,
            });
        }

        /// <summary>
        /// Text that does not parse buys one. Otherwise the count is clamped to 1..max, with max
        /// floored at 1, so "0" gives 1 and "99" with 7 in the hold gives 7.
        /// </summary>
        private static int ParseCount(string text, int max)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return 1;
            return Mathf.Clamp(n, 1, Mathf.Max(1, max));
        }

        // The seller's draft: one price field for each ware in her hold,
        // coins left out.
        private static void DrawSeller()
        {
            Inventory hold = NjordKnarrShop.Hold(_ship);
            GUILayout.BeginHorizontal();
            // The label follows the draft state; the draft reaches the ship only when Save is
            // pressed.
            _openDraft = GUILayout.Toggle(_openDraft, _openDraft ? "  Shop OPEN: only you can open her hold" : "  Shop shut: her hold is public", SharedUI.GiltFrameTheme.Value);
            GUILayout.EndHorizontal();
            GUILayout.Label("A price in coins for each thing you will sell. Leave it blank to keep it.", SharedUI.GiltFrameTheme.Note);
            GUILayout.Space(6f);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            List<NjordKnarrShop.Ware> offer = new List<NjordKnarrShop.Ware>();
            if (hold != null)
                foreach (ItemDrop.ItemData d in hold.GetAllItems())
                {
                    NjordKnarrShop.Ware ware = NjordKnarrShop.Ware.Of(d);
                    // Contains uses Ware's own equality, so several stacks of one ware give a
                    // single row.
                    if (!string.IsNullOrEmpty(ware.Prefab) && !offer.Contains(ware) && ware.Prefab != "Coins")
                        offer.Add(ware);
                }
            if (offer.Count == 0)
                GUILayout.Label("Her hold is empty: put what you want to sell in it first.", SharedUI.GiltFrameTheme.Note);
            foreach (NjordKnarrShop.Ware ware in offer.OrderBy(DisplayName))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("{0}  x{1}", DisplayName(ware), NjordKnarrShop.InHold(hold, ware)), SharedUI.GiltFrameTheme.Value, GUILayout.Width(300f));
                // A ware with no draft shows blank. Draft entries for wares no longer in the hold
                // stay in _priceText and are still sent by SavePrices.
                if (!_priceText.TryGetValue(ware, out string text)) text = "";
                _priceText[ware] = GUILayout.TextField(text, 6, SharedUI.GiltFrameTheme.Field, GUILayout.Width(80f));
                GUILayout.Label("coins", SharedUI.GiltFrameTheme.Note);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            if (GUILayout.Button("Save the prices", SharedUI.GiltFrameTheme.Primary, GUILayout.Width(200f)))
                _pending = SavePrices;
        }

        /// <summary>
        /// Builds a fresh list from the whole draft. Only text that parses as a positive integer
        /// becomes a price, so blank, zero or non-numeric fields leave that ware out of the list
        /// sent. Two valid prices with the shop open read "Saved: 2 things for sale, shop open."
        /// </summary>
        private static void SavePrices()
        {
            NjordKnarrShop.PriceList books = new NjordKnarrShop.PriceList { Open = _openDraft };
            foreach (var kv in _priceText)
                if (int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int price) && price > 0)
                    books.Prices[kv.Key] = price;
            NjordKnarrNet.Of(_ship)?.RequestSetPrices(NjordKnarrClient.LocalId, books);
            _message = books.Open ? string.Format("Saved: {0} thing{1} for sale, shop open.", books.Prices.Count, books.Prices.Count == 1 ? "" : "s")
                : "Saved; the shop is shut.";
        }

        /// <summary>
        /// Uses the localized item name when the item database, prefab and shared name all resolve,
        /// and otherwise the prefab name. Each quality level past 1 adds a star, so quality 3 shows
        /// "name (**)".
        /// </summary>
        private static string DisplayName(NjordKnarrShop.Ware w)
        {
            string name = w.Prefab;
            try
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(w.Prefab);
                string raw = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                if (!string.IsNullOrEmpty(raw)) name = Localization.instance.Localize(raw);
            }
            catch { /* a bare prefab name is real enough */ }
            return w.Quality <= 1 ? name : name + " (" + new string('*', w.Quality - 1) + ")";
        }
    }
}
