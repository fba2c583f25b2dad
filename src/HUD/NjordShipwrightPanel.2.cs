/*
 * Runs the Shipwright's trading window as immediate-mode GUI, opened on one trader and kept in
 * static state until closed. Open records the trader and clears what is left from the last visit.
 * Tick is checked each frame and closes the window when the player dies, enters a cutscene, walks
 * off or presses Escape, and it also picks up posted messages. OnGUI draws one of four tabs: hulls
 * for sale, a refit of a nearby ship, a free first hull, and trade crates. A button press only
 * stores an action in _pending, and OnGUI runs that action after the layout has closed, so
 * purchases never happen in the middle of drawing.
 */
using System;
using System.Collections.Generic;
using Njord.Core;
using UnityEngine;

namespace Njord.HUD
{
    /// <summary>
    /// The Shipwright — the trader at the centre of the harbour. He sells hulls,
    /// refits the ship you bring him, hands out a first boat and sells trade goods.
    /// The window stays open only while you are near him.
    /// </summary>
    public static class NjordShipwrightPanel
    {
        /// <summary>
        /// Window size in screen pixels; Open uses it to centre the window.
        /// </summary>
        private const float Width  = 560f;
        private const float Height = 560f;
        /// <summary>
        /// Tick closes the window once the player is more than this far from the trader. RefitReach
        /// is a little wider, so a moored ship can sit beyond this ring and still be found.
        /// </summary>
        private const float CloseDistance = 20f;   // say your goodbyes in person
        private const float RefitReach = 25f;

        /// <summary>
        /// Doubles as the open flag: IsOpen is true exactly while this is set.
        /// </summary>
        private static Trader _trader;
        private static Vector2 _scroll;
        private static Rect _rect;
        /// <summary>
        /// Holds at most one queued action, so a second press in the same pass replaces the first.
        /// </summary>
        private static Action _pending;
        /// <summary>
        /// Text shown under the tab contents; set by purchase results or copied from
        /// NjordShipwrightMessage.Latest in Tick.
        /// </summary>
        private static string _message;
        /// <summary>
        /// FindRefitTarget keeps the last found ship here, along with whether the player stood
        /// aboard her and when she was looked up; -1 means no lookup has been made.
        /// </summary>
        private static Ship _refitTarget;
        private static bool _refitAboard;
        private static float _refitCheckedAt = -1f;
        private static Tab _tab = Tab.Hulls;

        private static readonly Color Background = new Color(0.03f, 0.05f, 0.08f, 0.94f);
        private static readonly Color Affordable = new Color(0.8f, 0.9f, 1f);
        private static readonly Color Short = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Gold = new Color(0.9f, 0.8f, 0.5f);

        private enum Tab
        {
            Hulls,
            Refit,
            FirstBoat,
            Trade,
        }

        public static bool IsOpen => _trader != null;

        /// <summary>
        /// Resets tab, scroll, message and the refit cache, so each visit starts on Hulls with a
        /// fresh ship lookup.
        /// </summary>
        public static void Open(Trader trader)
        {
            _trader = trader;
            _refitTarget = null;            // never carry over a previous vessel
            _refitCheckedAt = -1f;          // and do not reuse one looked up earlier
            _tab = Tab.Hulls;
            _scroll = Vector2.zero;
            _message = null;
            NjordShipwrightMessage.Latest = null;   // stale news has no business here
            // Centred on the screen each time it opens.
            _rect = new Rect((Screen.width - Width) * 0.5f, (Screen.height - Height) * 0.5f, Width, Height);
        }

        /// <summary>
        /// Leaves _message and the refit cache as they are; Open clears them the next time the
        /// window opens.
        /// </summary>
        public static void Close()
        {
            _trader = null;
            _pending = null;
        }

        // ================================ LIFETIME ================================

        // Close the instant he stops being what we opened: no trader, no player,
        // a dead player, a cutscene, walking off, or Escape.
        public static void Tick()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            if (_trader == null || player == null || player.IsDead() || player.InCutscene())
            {
                Close();
                return;
            }

            // Measures the straight-line distance between the two transforms, height included.
            if (Vector3.Distance(_trader.transform.position, player.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            // GetKeyDown is true only on the frame the key goes down, so holding Escape closes the
            // window just once.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // Takes the posted message and clears the source, so each message replaces the shown
            // one a single time and is not reread on later frames.
            if (!string.IsNullOrEmpty(NjordShipwrightMessage.Latest))
            {
                _message = NjordShipwrightMessage.Latest;
                NjordShipwrightMessage.Latest = null;
            }
        }

        // ================================ DRAW ================================

        public static void OnGUI()
        {
            if (!IsOpen) return;

            // Styles are checked before any drawing, because the labels below rely on the cached
            // styles.
            CreateStylesIfNeeded();

            SharedUI.GiltFrameTheme.DrawWindow(_rect, "⚓  " + NjordHarbourPrefab.VendorName + "  ⚓");
            GUILayout.BeginArea(SharedUI.GiltFrameTheme.Body(_rect));
            GUILayout.BeginVertical();

            DrawTabs();
            GUILayout.Space(8f);

            // Only the tab contents scroll; the tabs above and the message below stay fixed in the
            // window.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            switch (_tab)
            {
                case Tab.Hulls:     DrawHulls();     break;
                case Tab.Refit:     DrawRefit();     break;
                case Tab.FirstBoat: DrawFirstBoat(); break;
                case Tab.Trade:     DrawTrade(); break;
            }
            GUILayout.EndScrollView();

            if (!string.IsNullOrEmpty(_message))
            {
                GUILayout.Space(4f);
                GUILayout.Label(_message, _messageStyle);
            }

            GUILayout.EndVertical();
            GUILayout.EndArea();

            GUI.Label(SharedUI.GiltFrameTheme.FooterLine(_rect), "Esc closes.", SharedUI.GiltFrameTheme.Footer);

            // Button actions run after the layout is finished, not in the middle of it.
            if (_pending != null)
            {
                Action run = _pending;
                _pending = null;
                try { run(); }
                catch (Exception e) { NjordDebug.Warn("[Shipwright] " + e.Message); }
            }
        }

        // ================================ TABS ================================

        private static void DrawTabs()
        {
            GUILayout.BeginHorizontal();

            if (GUILayout.Button("Hulls", _tab == Tab.Hulls ? _tabActiveStyle : _tabStyle)) _tab = Tab.Hulls;

            // A feature that is switched off takes its tab with it.
            if (NjordShipTier.UpgradesEnabled && GUILayout.Button("Refit", _tab == Tab.Refit ? _tabActiveStyle : _tabStyle)) _tab = Tab.Refit;
            if (NjordFirstBoat.Enabled && GUILayout.Button("Your First Hull", _tab == Tab.FirstBoat ? _tabActiveStyle : _tabStyle)) _tab = Tab.FirstBoat;
            // The trade tab also needs a crate prefab to be present.
            if (NjordTrade.Enabled && NjordTrade.Prefab != null
                && GUILayout.Button("Trade Goods", _tab == Tab.Trade ? _tabActiveStyle : _tabStyle)) _tab = Tab.Trade;

            GUILayout.EndHorizontal();
        }

        private static void DrawHulls()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // An empty offer list shows a single line and draws no buttons.
            List<string> offered = NjordShipyard.OfferedHulls();
            if (offered.Count == 0)
            {
                GUILayout.Label("There is nothing on the slipway.", _dimStyle);
                return;
            }
            Inventory inventory = player.GetInventory();
            foreach (string prefab in offered)
            {
                NjordShipyardCosts.Cost cost = NjordShipyardCosts.ForHull(prefab);
                GUILayout.Space(6f);
                GUILayout.Label(NjordShipyard.DisplayName(prefab), _hullStyle);

                // A hull whose cost is invalid is listed with its error and gets no Buy button.
                if (!cost.IsValid)
                {
                    GUILayout.Label("   Not for sale — " + cost.Error + ".", _dimStyle);
                    continue;
                }
                bool affordable = DrawCost(inventory, cost);

                GUILayout.BeginHorizontal();
                GUILayout.Space(12f);
                // With GUI.enabled false the button is greyed and ignores clicks; it is set back
                // to true afterwards so later controls stay live.
                GUI.enabled = affordable;
                if (GUILayout.Button(affordable ? "Buy" : "Not enough", GUILayout.Width(140f)))
                {
                    // The lambda captures this hull's prefab name, so the queued purchase is for
                    // the row that was pressed.
                    string hull = prefab;
                    _pending = () => BuyHull(hull);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Runs from _pending a frame after the click, so the player and trader are checked again.
        /// </summary>
        private static void BuyHull(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _trader == null) return;

            // She goes down where the water is: at a launch point near him,
            // with her bow turned away from him.
            Vector3 anchor = _trader.transform.position;
            Vector3 at = NjordHarbourSite.LaunchPointNear(anchor);
            // The bow direction is the vector from the trader to the launch point: with the trader
            // at (0,0,0) and the launch point at (10,0,5), she faces (10,0,5), straight away from
            // him.
            Vector3 face = at - anchor;
            if (NjordShipyard.BuyHull(player, prefab, at, face, out string message)) _message = message;
            else _message = message;
        }

        // ================================ TRADE ================================

        /// <summary>
        /// Trade crates, bought in lots of 1, 5 or 10 for coins.
        /// </summary>
        private static void DrawTrade()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _trader == null) return;

            // The price per crate and the coins held are read once per draw and used for all three
            // buttons.
            int price = NjordTrade.GoodsPrice;
            int coins = NjordTrade.Coins(player);

            GUILayout.Label("Trade goods", _hullStyle);
            GUILayout.Label(string.Format("   {0} coins a crate. You have {1}.", price, coins), _lineStyle);
            GUILayout.Label("   Each crate weighs 40 and will not go through a portal. Carry them in a Knarr's hold", _dimStyle);
            GUILayout.Label("   to a far trader: moored near him, he buys them out of her hold, and pays more the", _dimStyle);
            GUILayout.Label("   further they came (next door, less than you paid).", _dimStyle);

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12f);

            // Each lot is enabled only if the coins cover it: at 30 a crate with 100 coins, Buy 1
            // (30 c) is live, while Buy 5 (150 c) and Buy 10 (300 c) are greyed.
            foreach (int count in new[] { 1, 5, 10 })
            {
                GUI.enabled = coins >= price * count;
                if (GUILayout.Button(string.Format("Buy {0}  ({1} c)", count, price * count), GUILayout.Width(150f)))
                {
                    int bought = count;
                    // the trader's position is taken now, when the button is pressed
                    Vector3 at = _trader.transform.position;
                    _pending = () =>
                    {
                        if (NjordTrade.Buy(Player.m_localPlayer, at, bought, out string message))
                            _message = message;
                        else
                            _message = message;
                    };
                }
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ================================ REFIT ================================

        /// <summary>
        /// Shows what the NEXT tier would give the ship under your feet (or moored
        /// nearby), and what it costs — and then buys it.
        /// </summary>
        private static void DrawRefit()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The lookup is cached, so this call does not search physics on every GUI event.
            Ship ship = FindRefitTarget(player, out bool aboard);
            if (ship == null)
            {
                GUILayout.Label("Bring her alongside.", _hullStyle);
                GUILayout.Label("   Stand aboard the vessel you want refitted, or moor her here.", _dimStyle);
                return;
            }

            string name = NjordShipName.Get(ship);
            string type = NjordShipyard.DisplayName(ship.gameObject.name);
            int tier = NjordShipTier.Get(ship);

            // When the ship has no name, only her type is shown; otherwise the name comes first
            // with the type in brackets.
            GUILayout.Label(string.IsNullOrEmpty(name) ? type : name + "  (" + type + ")", _hullStyle);
            GUILayout.Label(aboard ? "   Aboard." : "   Moored alongside.", _dimStyle);

            string now = NjordShipTier.Stars(tier);
            // Stars returns an empty string for an unrefitted ship, which is shown as "none".
            GUILayout.Label("   Refit: " + (now.Length > 0 ? now : "none"), _lineStyle);

            // A ship at or above MaxTier shows no price and no button.
            if (tier >= NjordShipTier.MaxTier)
            {
                GUILayout.Space(6f);
                GUILayout.Label("   She is as good as this harbour can make her.", _dimStyle);
                return;
            }

            // UpgradeCost also returns the tier she would reach, which is used for the stats shown
            // below.
            NjordShipyardCosts.Cost cost = NjordShipyard.UpgradeCost(ship, out int next);
            if (cost == null || !cost.IsValid)
            {
                // A null cost and a cost with no error text both fall back to "no price is set".
                GUILayout.Label("   She cannot be refitted here — " + ((cost != null ? cost.Error : null) ?? "no price is set") + ".", _dimStyle);
                return;
            }
            NjordShipTier.TierStats stats = NjordShipTier.StatsFor(next);

            GUILayout.Space(6f);
            GUILayout.Label("   " + NjordShipTier.Stars(next), _lineStyle);

            // Top speed scales the hull's own ceiling.
            float hull = NjordShipSpeed.GetBaseMaxSpeedForShip(ship);
            // A base speed of zero or less means the hull has no ceiling to scale, so no speed
            // figures are shown.
            if (hull <= 0f)
                GUILayout.Label("   Top speed:  no cap on this hull — the refit will not raise one.", _lineStyle);
            else
            {
                // Both speeds scale the same base: a base of 10 with tier factors 1.0 and 1.2
                // shows "10.0 → 12.0 m/s".
                float currentTop = hull * NjordShipTier.StatsFor(tier).Speed;
                float newTop = hull * stats.Speed;
                GUILayout.Label(string.Format("   Top speed:  {0:0.0} → {1:0.0} m/s", currentTop, newTop), _lineStyle);
            }
            // The cargo part appears only when the next tier adds rows, using "row" for one and
            // "rows" otherwise.
            GUILayout.Label(string.Format("   Drive:      ×{0:0.00}        Hull:  ×{1:0.00}", stats.Accel, stats.Health)
                + (stats.Cargo > 0 ? string.Format("        Cargo:  +{0} row{1}", stats.Cargo, stats.Cargo == 1 ? "" : "s") : ""), _lineStyle);

            GUILayout.Space(4f);
            bool affordable = DrawCost(player.GetInventory(), cost);

            GUILayout.BeginHorizontal();
            GUILayout.Space(12f);
            GUI.enabled = affordable;
            if (GUILayout.Button(affordable ? "Refit" : "Not enough", GUILayout.Width(140f)))
            {
                // The ship is captured at the click, so the refit applies to the vessel shown even
                // if the cache changes before the action runs.
                Ship target = ship;
                _pending = () =>
                {
                    NjordShipyard.UpgradeShip(Player.m_localPlayer, target, out string message);
                    _message = message;
                };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ================================ FIND A SHIP ================================

        // The vessel under the player's feet, else the nearest one in reach.
        // A found ship is reused for half a second before looking again.
        private static Ship FindRefitTarget(Player player, out bool aboard)
        {
            // Within half a second of a successful lookup the cached ship is reused: one checked
            // at 12.3 s is returned until 12.8 s. While nothing is found, the search runs again on
            // every call. Unscaled time keeps the interval steady when the game's time scale
            // changes.
            if (_refitCheckedAt >= 0f && Time.unscaledTime - _refitCheckedAt < 0.5f
                && _refitTarget != null)
            {
                aboard = _refitAboard;
                return _refitTarget;
            }

            _refitCheckedAt = Time.unscaledTime;
            _refitTarget = FindRefitTargetNow(player, out aboard);
            _refitAboard = aboard;
            return _refitTarget;
        }

        private static Ship FindRefitTargetNow(Player player, out bool aboard)
        {
            aboard = false;
            // Standing on a ship always wins over a nearer moored one.
            Ship underfoot = player.GetStandingOnShip();
            if (underfoot != null) { aboard = true; return underfoot; }

            Ship nearest = null;
            // Starting at RefitReach admits only ships whose origin lies strictly closer than 25.
            // A ship whose collider reaches into the sphere while her origin lies farther out is
            // passed over.
            float best = RefitReach;
            try
            {
                // Several colliders of one ship all resolve to that ship, which only repeats the
                // same distance test.
                foreach (Collider collider in Physics.OverlapSphere(player.transform.position, RefitReach))
                {
                    if (collider == null) continue;
                    Ship ship = collider.GetComponentInParent<Ship>();
                    if (ship == null) continue;

                    float d = Vector3.Distance(player.transform.position, ship.transform.position);
                    if (d < best) { best = d; nearest = ship; }
                }
            }
            catch { }

            return nearest;
        }

        // ================================ FIRST HULL ================================

        /// <summary>
        /// One free keel per player, named for you.
        /// </summary>
        private static void DrawFirstBoat()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Falls back to "Raft" when the config entry is absent.
            string hull = NjordConfig.Vendor_FirstBoat_Hull != null
                ? NjordConfig.Vendor_FirstBoat_Hull.Value : "Raft";
            // The name preview is built from the player's name each draw, so it matches what the
            // claim would use.
            string name = NjordFirstBoat.BuildShipName(player.GetPlayerName());

            GUILayout.Label("Every Viking gets one keel from me.", _hullStyle);
            GUILayout.Space(4f);
            GUILayout.Label("   A " + NjordShipyard.DisplayName(hull) + ", free, once — and she'll carry your name.", _lineStyle);
            GUILayout.Label("   \"" + name + "\"", _lineStyle);
            GUILayout.Space(4f);
            GUILayout.Label("   Sink her and that is your own story to tell.", _dimStyle);

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12f);
            // While a request is still outstanding the button reads "Asking…" and cannot be
            // pressed again.
            GUI.enabled = !NjordFirstBoat.RequestPending;
            if (GUILayout.Button(NjordFirstBoat.RequestPending ? "Asking…" : "Claim her", GUILayout.Width(140f)))
            {
                // The trader is captured at the click, because _trader is cleared if the window
                // closes before the action runs.
                Trader usedTrader = _trader;
                _pending = () => NjordFirstBoat.Request(usedTrader);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ================================ COSTS ================================

        // Every price is shown with what you hold, so there is never a surprise
        // at the counter.
        private static bool DrawCost(Inventory inventory, NjordShipyardCosts.Cost cost)
        {
            // A cost with no lines counts as affordable and draws nothing.
            bool affordable = true;
            foreach (NjordShipyardCosts.CostLine line in cost.Lines)
            {
                int have = NjordShipyardCosts.Have(inventory, line);
                bool enough = have >= line.Amount;
                if (!enough) affordable = false;

                // The line colour is set for this label only and then restored, so later labels
                // keep the colour they had.
                Color prior = GUI.color;
                GUI.color = enough ? Affordable : Short;
                // {0,5} right-aligns the amount in five characters, so the item names line up down
                // the list.
                GUILayout.Label(string.Format("      {0,5}  {1}   (you have {2})", line.Amount, line.Display, have), _lineStyle);
                GUI.color = prior;
            }
            return affordable;
        }

        // ================================ STYLES ================================

        // The styles are the shared gilt frame's; they are taken again if the
        // shared ones have been reset.
        private static bool _stylesCreated;
        private static GUIStyle _titleStyle, _tabStyle, _tabActiveStyle, _hullStyle, _lineStyle, _dimStyle, _messageStyle;

        private static void CreateStylesIfNeeded()
        {
            // The shared theme is checked on every call, before the local references are tested.
            SharedUI.GiltFrameTheme.EnsureBuilt(SharedUI.GiltFrameTheme.Gold, 1f, 0, 0);
            // If the shared styles were rebuilt, the title style reads as unset and all seven
            // references are fetched again.
            if (_stylesCreated && _titleStyle != null && _titleStyle.normal != null) return;
            _stylesCreated = true;
            _titleStyle      = SharedUI.GiltFrameTheme.Title;
            _tabStyle        = SharedUI.GiltFrameTheme.Button;
            _tabActiveStyle  = SharedUI.GiltFrameTheme.Primary;
            _hullStyle       = SharedUI.GiltFrameTheme.Header;
            _lineStyle       = SharedUI.GiltFrameTheme.Value;
            _dimStyle        = SharedUI.GiltFrameTheme.Note;
            _messageStyle    = SharedUI.GiltFrameTheme.Key;
        }
    }
}
