/*
 * Draws the shipwright vendor window for one Trader and keeps all of its state in static fields,
 * so only one such window exists at a time. Open records the trader, resets the tab, the refit
 * cache and the messages, and shows the window. Tick runs every frame: it closes the panel when
 * the player dies, enters a cutscene, walks away, presses Escape or opens a game menu, and it
 * copies any server reply onto the status line. OnGUI has NjordWindow draw the frame, with the tab
 * strip as the pinned header and the active tab as the scrolling body. The tabs only queue a
 * button's action in _pending, and OnGUI runs that action once drawing is finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Njord.Core;

namespace Njord.HUD
{
    /// <summary>
    /// The Shipwright desk window. It has one tab per section:
    ///
    ///   HULLS  - the hulls on offer, each with its material cost and a buy button.
    ///   REFIT  - the tier of the ship you stand on, or of one moored nearby, and the
    ///            upgrade to the next tier.
    ///   FIRST  - the free first boat, requested once through NjordFirstBoat.
    ///   TRADE  - trade goods bought for coins.
    ///
    /// Uses its own NjordWindow (draggable, header above the scroll view) and its own
    /// styles. A button's work runs after the window has been drawn.
    /// </summary>
    public static class NjordShipwrightPanel
    {
        /// <summary>
        /// The position comes through getters, so the config entries are read when the window opens
        /// and when it saves, not when this field is initialised. A missing entry makes Open centre
        /// the window.
        /// </summary>
        private static readonly NjordWindow Window = new NjordWindow("Shipwright", Width, Height,
            () => Plugin.ShipwrightWindowX, () => Plugin.ShipwrightWindowY);

        private const float Width = 560f;
        private const float Height = 560f;
        /// <summary>
        /// Tick closes the panel once the trader and the player are more than this many world units
        /// apart.
        /// </summary>
        private const float CloseDistance = 20f;
        /// <summary>
        /// Used both as the overlap-sphere radius and as the starting best distance, so a ship
        /// whose pivot lies farther away than this is never picked, even when one of its colliders
        /// is inside the sphere.
        /// </summary>
        private const float RefitReach = 25f;

        private static readonly Color Background = new Color(0.03f, 0.05f, 0.08f, 0.94f);
        /// <summary>
        /// DrawCost tints each cost line with Affordable when it is covered and with Short when it
        /// is not.
        /// </summary>
        private static readonly Color Affordable = new Color(0.80f, 0.90f, 1.00f);
        private static readonly Color Short = new Color(0.95f, 0.45f, 0.40f);
        private static readonly Color Gold = new Color(0.90f, 0.80f, 0.50f);

        /// <summary>
        /// Open and closed depend only on _trader, so setting it to null in Close is what closes
        /// the panel.
        /// </summary>
        public static bool IsOpen { get { return _trader != null; } }
        private static Trader _trader;

        /// <summary>
        /// Set once CreateStylesIfNeeded has copied the theme styles into the fields below.
        /// </summary>
        private static bool _stylesCreated;
        private static GUIStyle _titleStyle;
        private static GUIStyle _tabStyle;
        private static GUIStyle _tabActiveStyle;
        private static GUIStyle _hullStyle;
        private static GUIStyle _lineStyle;
        private static GUIStyle _dimStyle;

        /// <summary>A button's work, run after the window has been drawn (never inside the button's own draw).</summary>
        private static Action _pending;

        /// <summary>Feedback shown on the window's status line.</summary>
        private static string _message;

        // ==================================================================
        // Open / close
        // ==================================================================
        public static void Open(Trader trader)
        {
            // One panel at a time: opening the shipwright closes the knarr shop.
            if (NjordKnarrShopPanel.IsOpen) NjordKnarrShopPanel.Close();
            // Opening for a different trader simply replaces the previous one, because only one
            // panel state exists.
            _trader = trader;
            // A null target and a check time of -1 make FindRefitTarget search again on the first
            // draw instead of reusing a ship from an earlier visit.
            _refitTarget = null;      // re-pick the ship on open
            _refitCheckedAt = -1f;
            _tab = Tab.Hulls;
            _message = null;
            // Drops any server reply left over from an earlier visit, so Tick doesn't show it on
            // the new window.
            NjordShipwrightMessage.Latest = null;
            Window.Open();
        }

        /// <summary>
        /// Closing runs only while a trader is set, so a second Close leaves the window alone.
        /// Clearing _pending makes sure a queued purchase never runs after the panel has closed.
        /// </summary>
        public static void Close()
        {
            // Persist the window position before dropping the trader.
            if (_trader != null) Window.Closing();
            _trader = null;
            _pending = null;
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            // The local player can be null between scenes, and dying or entering a cutscene ends
            // the visit.
            if (_trader == null || player == null || player.IsDead() || player.InCutscene())
            {
                Close();
                return;
            }

            // For example, with the trader at the origin and the player at (15, 0, 15) the
            // distance is about 21.2, which is over 20, so the panel closes.
            if (Vector3.Distance(_trader.transform.position, player.transform.position) > CloseDistance
                || Input.GetKeyDown(KeyCode.Escape)
                || NjordWindow.VanillaMenuOpen())
            {
                Close();
                return;
            }

            // Pick up a message sent back by the server.
            if (!string.IsNullOrEmpty(NjordShipwrightMessage.Latest))
            {
                // Latest is cleared once it has been copied, so each reply is shown once. _message
                // then stays until another message replaces it or Open resets it.
                _message = NjordShipwrightMessage.Latest;
                NjordShipwrightMessage.Latest = null;
            }
        }

        public static void OnGUI()
        {
            if (!IsOpen) return;
            CreateStylesIfNeeded();
            // The header lambda draws the tab strip followed by an 8 pixel gap above the scroll
            // view. Draw returns true on the frame after the close button was clicked.
            if (Window.Draw(NjordHarbourPrefab.VendorName, () => { DrawTabs(); GUILayout.Space(8); }, DrawTab, _message))
            {
                Close();
                return;
            }
            // The queued action runs only after the whole window has been drawn. A purchase that
            // changes the inventory, or closes the panel, therefore doesn't change the controls
            // partway through an IMGUI pass.
            if (_pending != null)
            {
                // The action is taken and the field cleared before it is invoked, so it runs once
                // even if it throws or queues another action.
                Action action = _pending;
                _pending = null;
                // Errors are logged and swallowed so that a failed purchase doesn't break the GUI
                // loop.
                try { action(); }
                catch (Exception e) { NjordDebug.Warn("[Shipwright] " + e.Message); }
            }
        }

        private static void DrawTab()
        {
            // Any value not listed here draws an empty body.
            switch (_tab)
            {
                case Tab.Hulls: DrawHulls(); break;
                case Tab.Refit: DrawRefit(); break;
                case Tab.FirstBoat: DrawFirstBoat(); break;
                case Tab.Trade: DrawTrade(); break;
            }
        }

        private enum Tab { Hulls, Refit, FirstBoat, Trade }
        private static Tab _tab = Tab.Hulls;

        private static void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            // Hulls is always shown. Each other tab appears only while its feature is enabled, and
            // Trade also needs a goods prefab.
            if (TabButton(Tab.Hulls, "njord_sw_tab_hulls")) _tab = Tab.Hulls;
            if (NjordShipTier.UpgradesEnabled && TabButton(Tab.Refit, "njord_sw_tab_refit")) _tab = Tab.Refit;
            if (NjordFirstBoat.Enabled && TabButton(Tab.FirstBoat, "njord_sw_tab_first")) _tab = Tab.FirstBoat;
            if (NjordTrade.Enabled && NjordTrade.Prefab != null && TabButton(Tab.Trade, "njord_sw_tab_trade")) _tab = Tab.Trade;
            GUILayout.EndHorizontal();
        }

        private static bool TabButton(Tab tab, string key)
        {
            // The tooltip text uses the label key with "_tip" added. The selected tab is drawn in
            // the theme's primary style.
            return GUILayout.Button(new GUIContent(NjordText.L(key), NjordText.L(key + "_tip")), _tab == tab ? _tabActiveStyle : _tabStyle);
        }

        // ------------------------------------------------------------------
        // HULLS tab
        // ------------------------------------------------------------------
        private static void DrawHulls()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // An empty offer list shows a note and no buttons.
            List<string> offered = NjordShipyard.OfferedHulls();
            if (offered.Count == 0)
            {
                GUILayout.Label(NjordText.L("njord_sw_empty"), _dimStyle);
                return;
            }
            Inventory inventory = player.GetInventory();
            foreach (string prefab in offered)
            {
                NjordShipyardCosts.Cost cost = NjordShipyardCosts.ForHull(prefab);
                GUILayout.Space(6);
                GUILayout.Label(NjordShipyard.DisplayName(prefab), _hullStyle);
                // A hull whose cost can't be worked out shows the cost error and gets no buy
                // button.
                if (!cost.IsValid)
                {
                    GUILayout.Label("   " + NjordText.L("njord_sw_not_for_sale", cost.ErrorText), _dimStyle);
                    continue;
                }
                // The cost lines are drawn above the button, and the return value says whether
                // every line is covered.
                bool afford = DrawCost(inventory, cost);
                GUILayout.BeginHorizontal();
                GUILayout.Space(12);
                GUI.enabled = afford;
                if (GUILayout.Button(NjordText.L(afford ? "njord_ui_buy" : "njord_ui_not_enough"), GUILayout.Width(140)))
                {
                    // The hull is captured for the deferred action. _pending holds only one
                    // action, so the last button clicked in a frame wins.
                    string hull = prefab;
                    _pending = () => BuyHull(hull);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        private static void BuyHull(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _trader == null) return;
            Vector3 desk = _trader.transform.position;
            // The launch point is worked out from the desk position. The vector from the desk to
            // that point is passed along with the point itself.
            Vector3 spawn = NjordHarbourSite.LaunchPointNear(desk);
            string message;
            // The message from NjordShipyard goes to the status line whether the purchase worked
            // or not.
            if (NjordShipyard.BuyHull(player, prefab, spawn, spawn - desk, out message)) _message = message;
            else _message = message;
        }

        // ------------------------------------------------------------------
        // TRADE tab - trade goods bought for coins at a fixed price each, in lots of 1, 5 or 10.
        // ------------------------------------------------------------------
        private static void DrawTrade()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _trader == null) return;

            // The price of a single unit. Each lot button costs this times its count, checked
            // against the coins the player carries.
            int rate = NjordTrade.GoodsPrice;
            int carried = NjordTrade.Coins(player);

            GUILayout.Label(NjordText.L("njord_tradegoods"), _hullStyle);
            GUILayout.Label("   " + NjordText.L("njord_sw_trade_price", rate, carried), _lineStyle);
            GUILayout.Label("   " + NjordText.L("njord_sw_trade_info1"), _dimStyle);
            GUILayout.Label("   " + NjordText.L("njord_sw_trade_info2"), _dimStyle);
            GUILayout.Label("   " + NjordText.L("njord_sw_trade_info3"), _dimStyle);

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12);
            foreach (int count in new[] { 1, 5, 10 })
            {
                // For example, with a rate of 25 and 120 coins carried, the 1-unit button (25) is
                // enabled, while the 5-unit (125) and 10-unit (250) buttons are disabled.
                GUI.enabled = carried >= rate * count;
                if (GUILayout.Button(NjordText.L("njord_sw_trade_buy", count, rate * count), GUILayout.Width(150)))
                {
                    int n = count;
                    // The desk position is captured at click time. The player is looked up again
                    // when the action runs.
                    Vector3 at = _trader.transform.position;
                    _pending = () =>
                    {
                        string message;
                        NjordTrade.Buy(Player.m_localPlayer, at, n, out message);
                        _message = message;
                    };
                }
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------------
        // REFIT tab
        // ------------------------------------------------------------------
        private static void DrawRefit()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // OnGUI redraws every frame, so the ship search is cached for half a second.
            bool aboard;
            Ship ship = FindRefitTarget(player, out aboard);

            // With no ship aboard or in reach, the tab only shows a hint to bring one alongside.
            if (ship == null)
            {
                GUILayout.Label(NjordText.L("njord_sw_alongside"), _hullStyle);
                GUILayout.Label("   " + NjordText.L("njord_sw_alongside_hint"), _dimStyle);
                return;
            }

            string name = NjordShipName.Get(ship);
            string hull = NjordShipyard.DisplayName(ship.gameObject.name);
            int tier = NjordShipTier.Get(ship);
            // A named ship is shown as its name with the hull in brackets, and an unnamed one by
            // its hull name alone.
            GUILayout.Label(string.IsNullOrEmpty(name) ? hull : name + "  (" + hull + ")", _hullStyle);
            GUILayout.Label("   " + NjordText.L(aboard ? "njord_sw_aboard" : "njord_sw_moored"), _dimStyle);
            string stars = NjordShipTier.Stars(tier);
            // Stars returns an empty string for a tier without stars, and then the "none" text is
            // shown instead.
            GUILayout.Label("   " + NjordText.L("njord_sw_refit_stars", stars.Length > 0 ? stars : NjordText.L("njord_sw_refit_none")), _lineStyle);

            // A ship that has reached MaxTier shows a note, and no upgrade cost is looked up.
            if (tier >= NjordShipTier.MaxTier)
            {
                GUILayout.Space(6);
                GUILayout.Label("   " + NjordText.L("njord_sw_maxed"), _dimStyle);
                return;
            }

            int nextTier;
            // UpgradeCost reports the tier the ship would reach through nextTier. A null cost is
            // handled below in the same way as an invalid one.
            NjordShipyardCosts.Cost cost = NjordShipyard.UpgradeCost(ship, out nextTier);
            if (cost == null || !cost.IsValid)
            {
                // When there is no cost at all, the general "no price" text takes the place of the
                // cost's own error text.
                GUILayout.Label("   " + NjordText.L("njord_sw_cannot_refit", cost?.ErrorText ?? NjordText.L("njord_cost_no_price")), _dimStyle);
                return;
            }

            NjordShipTier.TierStats after = NjordShipTier.StatsFor(nextTier);
            GUILayout.Space(6);
            GUILayout.Label("   " + NjordShipTier.Stars(nextTier), _lineStyle);
            // Top speed is derived from the ship's captured base speed. If no base has been captured yet,
            // say so and omit the figures rather than print a wrong number.
            float baseSpeed = NjordShipSpeed.GetBaseMaxSpeedForShip(ship);
            if (baseSpeed <= 0f) GUILayout.Label("   " + NjordText.L("njord_sw_top_speed_none"), _lineStyle);
            else
            {
                // For example, with a base speed of 10, a current speed factor of 1.0 and a
                // next-tier factor of 1.1, the line reads 10.0 to 11.0.
                float before = baseSpeed * NjordShipTier.StatsFor(tier).Speed;
                float afterSpeed = baseSpeed * after.Speed;
                GUILayout.Label("   " + NjordText.L("njord_sw_top_speed", before.ToString("0.0"), afterSpeed.ToString("0.0")), _lineStyle);
            }
            // Acceleration and health are the next tier's factors, shown to two decimals. The
            // cargo note is added only when that tier grants extra cargo.
            GUILayout.Label("   " + NjordText.L("njord_sw_drive", after.Accel.ToString("0.00"), after.Health.ToString("0.00"))
                + (after.Cargo > 0 ? "        " + NjordText.Count("njord_sw_cargo", after.Cargo) : ""), _lineStyle);

            // Cost is checked against the player's inventory.
            GUILayout.Space(4);
            bool afford = DrawCost(player.GetInventory(), cost);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12);
            GUI.enabled = afford;
            if (GUILayout.Button(NjordText.L(afford ? "njord_sw_refit" : "njord_ui_not_enough"), GUILayout.Width(140)))
            {
                // The ship is captured for the deferred upgrade, and the result message goes to
                // the status line.
                Ship target = ship;
                _pending = () =>
                {
                    string message;
                    NjordShipyard.UpgradeShip(Player.m_localPlayer, target, out message);
                    _message = message;
                };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>When the cached refit target was last looked up.</summary>
        private static float _refitCheckedAt = -1f;

        /// <summary>The ship being refitted, reusing the cached target for half a second.</summary>
        private static Ship FindRefitTarget(Player player, out bool aboard)
        {
            // The cached ship is reused only if a search has already run, less than half a second
            // ago, and it found a ship. When no ship was found, the search runs again on every
            // frame. For example, after a check at 10.0 s the result is reused at 10.3 s and
            // searched again at 10.6 s. Unscaled time keeps the interval the same whatever the
            // time scale.
            if (_refitCheckedAt >= 0f && Time.unscaledTime - _refitCheckedAt < 0.5f && _refitTarget != null)
            {
                aboard = _refitAboard;
                return _refitTarget;
            }
            _refitCheckedAt = Time.unscaledTime;
            _refitTarget = FindRefitTargetNow(player, out aboard);
            _refitAboard = aboard;
            return _refitTarget;
        }

        /// <summary>Refit target cache.</summary>
        private static Ship _refitTarget;
        private static bool _refitAboard;

        /// <summary>The ship you stand on, else the nearest one within reach.</summary>
        private static Ship FindRefitTargetNow(Player player, out bool aboard)
        {
            // A ship the player stands on always wins, however far its pivot is, and it is
            // reported as aboard.
            aboard = false;
            Ship deck = player.GetStandingOnShip();
            if (deck != null) { aboard = true; return deck; }
            Ship best = null;
            // Only ships strictly nearer than the current best replace it, so the first ship found
            // wins a tie.
            float bestDist = RefitReach;
            try
            {
                foreach (Collider c in Physics.OverlapSphere(player.transform.position, RefitReach))
                {
                    if (c == null) continue;
                    // A collider on a child object is traced up to its Ship. A ship with many
                    // colliders just gets compared again at the same distance.
                    Ship ship = c.GetComponentInParent<Ship>();
                    if (ship == null) continue;
                    // The distance is measured to the ship's transform position, not to the
                    // collider that was hit.
                    float d = Vector3.Distance(player.transform.position, ship.transform.position);
                    if (d < bestDist) { bestDist = d; best = ship; }
                }
            }
            catch { }
            return best;
        }

        // ------------------------------------------------------------------
        // FIRST HULL tab
        // ------------------------------------------------------------------
        private static void DrawFirstBoat()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Falls back to "Raft" when the config entry doesn't exist.
            string hull = NjordConfig.Vendor_FirstBoat_Hull != null ? NjordConfig.Vendor_FirstBoat_Hull.Value : "Raft";
            GUILayout.Label(NjordText.L("njord_sw_first_title"), _hullStyle);
            GUILayout.Space(4);
            GUILayout.Label("   " + NjordText.L("njord_sw_first_offer", NjordShipyard.DisplayName(hull)), _lineStyle);
            // Shows the name the free boat would receive, built from the player's name.
            GUILayout.Label("   \"" + NjordFirstBoat.BuildShipName(player.GetPlayerName()) + "\"", _lineStyle);
            GUILayout.Space(4);
            GUILayout.Label("   " + NjordText.L("njord_sw_first_sink"), _dimStyle);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12);
            // While a request is waiting for its answer, the button is disabled and its label
            // changes, so only one request is outstanding at a time.
            GUI.enabled = !NjordFirstBoat.RequestPending;
            if (GUILayout.Button(NjordText.L(NjordFirstBoat.RequestPending ? "njord_sw_asking" : "njord_sw_claim"), GUILayout.Width(140)))
            {
                // The trader in use is captured, so the request names the desk the player clicked
                // at.
                Trader usedTrader = _trader;
                _pending = () => NjordFirstBoat.Request(usedTrader);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------------
        // Shared cost block
        // ------------------------------------------------------------------
        private static bool DrawCost(Inventory inventory, NjordShipyardCosts.Cost cost)
        {
            // Every line is drawn even after a shortfall has been found, so the player sees
            // everything that is missing.
            bool affordable = true;
            foreach (NjordShipyardCosts.CostLine line in cost.Lines)
            {
                int have = NjordShipyardCosts.Have(inventory, line);
                bool ok = have >= line.Amount;
                if (!ok) affordable = false;
                // The previous tint is saved and put back after each label, so the colour doesn't
                // spread to later controls.
                Color prev = GUI.color;
                GUI.color = ok ? Affordable : Short;
                // The amount is padded to five characters so the columns line up. For example, 40
                // becomes three spaces followed by 40.
                GUILayout.Label("      " + NjordText.L("njord_sw_cost_line", line.Amount.ToString().PadLeft(5), line.Display, have), _lineStyle);
                GUI.color = prev;
            }
            return affordable;
        }

        // SharedUI.GiltFrameTheme palette (palette-hosted window).
        private static void CreateStylesIfNeeded()
        {
            // The theme is checked on every call, before the cached style references are tested.
            SharedUI.GiltFrameTheme.EnsureBuilt(SharedUI.GiltFrameTheme.Gold);
            // The styles are fetched again if the title style has been lost, even after a first
            // build.
            if (_stylesCreated && _titleStyle != null && _titleStyle.normal != null) return;
            _stylesCreated = true;
            _titleStyle = SharedUI.GiltFrameTheme.Title;
            _tabStyle = SharedUI.GiltFrameTheme.Button;
            _tabActiveStyle = SharedUI.GiltFrameTheme.Primary;
            _hullStyle = SharedUI.GiltFrameTheme.Header;
            _lineStyle = SharedUI.GiltFrameTheme.Value;
            _dimStyle = SharedUI.GiltFrameTheme.Note;
        }
    }
}
