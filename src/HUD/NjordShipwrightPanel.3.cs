/*
 * Draws the Shipwright's trader window with Unity's immediate-mode GUI and runs its actions. The
 * window has a hull shop, a refit page for a nearby ship, and a one-time free first hull. Open
 * binds a trader and resets the view; Tick, run each frame, closes the panel on distance, death,
 * cutscene or Escape, and picks up the latest shipwright message. OnGUI draws the active tab.
 * Buttons only store a closure in _pending, which OnGUI runs once after the layout is finished.
 * The refit target search is cached for half a second so the physics overlap does not run on every
 * GUI event.
 */
using System;
using System.Collections.Generic;
using Njord.Core;
using SharedUI;
using UnityEngine;

namespace Njord.HUD
{
    /// The Shipwright's window. Three things on one page: her wares, her work, and —
    /// while switched on — the keel she gives a newcomer.
    ///
    /// Her refit is for the vessel you stand aboard or the nearest one moored beside
    /// you: what she says is about that ship — its name, its tier, its price.
    public static class NjordShipwrightPanel
    {
        private const float Width = 560f;
        private const float Height = 560f;
        /// <summary>
        /// Tick closes the panel once the trader is more than this distance from the player,
        /// measured between their transforms. At exactly 20 the panel stays open.
        /// </summary>
        private const float CloseDistance = 20f;

        /// A ship to refit is one you are standing on or one within this reach of you.
        private const float RefitReach = 25f;

        /// <summary>
        /// The trader the panel is open for. A non-null value is what IsOpen means, and BuyHull
        /// launches new hulls near its position.
        /// </summary>
        private static Trader _trader;
        private enum Tab { Hulls, Refit, FirstBoat }
        /// <summary>
        /// Open always puts the panel back on this tab.
        /// </summary>
        private static Tab _tab = Tab.Hulls;

        private static readonly Color Background = new Color(0.03f, 0.05f, 0.08f, 0.94f);
        /// <summary>
        /// DrawCost tints each cost line with Affordable when you hold enough and with Short when
        /// you do not.
        /// </summary>
        private static readonly Color Affordable = new Color(0.80f, 0.90f, 1.00f);
        private static readonly Color Short = new Color(0.95f, 0.45f, 0.40f);
        private static readonly Color Gold = new Color(0.90f, 0.80f, 0.50f);

        private static Vector2 _scroll;
        private static Rect _rect;
        private static bool _stylesCreated;
        /// <summary>
        /// These styles are taken from GiltFrameTheme by CreateStylesIfNeeded before anything is
        /// drawn.
        /// </summary>
        private static GUIStyle _titleStyle, _tabStyle, _tabActiveStyle;
        private static GUIStyle _hullStyle, _lineStyle, _dimStyle, _messageStyle;

        /// What this frame's button presses want doing. Act at the end of the frame, not
        /// inside the GUI pass: buying a hull and refitting a ship change the world.
        private static Action _pending;
        /// <summary>
        /// The last outcome shown under the scroll view. Purchase and refit actions set it, and
        /// Tick copies in NjordShipwrightMessage.Latest. Only Open clears it.
        /// </summary>
        private static string _message;

        /// <summary>
        /// The cached result of FindRefitTargetNow. _refitAboard records whether it was found by
        /// standing on it or by the nearby search.
        /// </summary>
        private static Ship _refitTarget;
        private static bool _refitAboard;

        /// <summary>
        /// A value of -1 means no search has happened yet, which forces a fresh one. Open resets it
        /// so a ship from an earlier visit is not reused.
        /// </summary>
        private static float _refitCheckedAt = -1f;

        public static bool IsOpen { get { return _trader != null; } }

        /// <summary>
        /// Clears the message handed over by NjordShipwrightMessage so an old message is not shown.
        /// The window is centred: on a 1920×1080 screen the rect starts at (680, 260).
        /// </summary>
        public static void Open(Trader trader)
        {
            _trader = trader;
            _refitTarget = null;
            _refitCheckedAt = -1f;
            _tab = Tab.Hulls;
            _scroll = Vector2.zero;
            _message = null;
            NjordShipwrightMessage.Latest = null;
            _rect = new Rect((Screen.width - Width) * 0.5f, (Screen.height - Height) * 0.5f, Width, Height);
        }

        /// <summary>
        /// Dropping the queued action means a press made before closing never runs afterwards. The
        /// message and refit cache are left for Open to reset.
        /// </summary>
        public static void Close()
        {
            _trader = null;
            _pending = null;
        }

        /// Closes the panel when you walk away from her or cannot do her work any more, and
        /// takes up what she last said.
        public static void Tick()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            if (_trader == null || player == null || player.IsDead() || player.InCutscene())
            {
                Close();
                return;
            }
            // Distance is checked every frame, so walking away closes the panel even in the middle
            // of a tab.
            if (Vector3.Distance(_trader.transform.position, player.transform.position) > CloseDistance)
            {
                Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // The message is consumed on pickup, so each one is shown once and replaces whatever
            // was shown before.
            if (!string.IsNullOrEmpty(NjordShipwrightMessage.Latest))
            {
                _message = NjordShipwrightMessage.Latest;
                NjordShipwrightMessage.Latest = null;
            }
        }

        public static void OnGUI()
        {
            if (!IsOpen) return;
            // Styles must exist before the window, tabs and labels below use them.
            CreateStylesIfNeeded();

            GiltFrameTheme.DrawWindow(_rect, "⚓  " + NjordHarbourPrefab.VendorName + "  ⚓");
            Rect body = GiltFrameTheme.Body(_rect);
            GUILayout.BeginArea(body);
            GUILayout.BeginVertical();

            DrawTabs();
            GUILayout.Space(8f);

            // The scroll view expands to fill the remaining height, which keeps the message line
            // and footer pinned below it.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            switch (_tab)
            {
                case Tab.Hulls: DrawHulls(); break;
                case Tab.Refit: DrawRefit(); break;
                case Tab.FirstBoat: DrawFirstBoat(); break;
            }
            GUILayout.EndScrollView();

            if (!string.IsNullOrEmpty(_message))
            {
                GUILayout.Space(4f);
                GUILayout.Label(_message, _messageStyle);
            }

            GUILayout.EndVertical();
            GUILayout.EndArea();
            GUI.Label(GiltFrameTheme.FooterLine(_rect), "Esc closes.", GiltFrameTheme.Footer);

            // The action is taken and cleared before it runs. If it throws, it is not retried on
            // the next OnGUI call; the error is logged and the panel stays open.
            if (_pending != null)
            {
                Action action = _pending;
                _pending = null;
                try { action(); }
                catch (Exception ex) { NjordDebug.Warn("[Shipwright] " + ex.Message); }
            }
        }

        private static void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Hulls", _tab == Tab.Hulls ? _tabActiveStyle : _tabStyle)) _tab = Tab.Hulls;
            // The Refit and first-hull tabs are only offered while those features are enabled.
            if (NjordShipTier.UpgradesEnabled)
                if (GUILayout.Button("Refit", _tab == Tab.Refit ? _tabActiveStyle : _tabStyle)) _tab = Tab.Refit;
            if (NjordFirstBoat.Enabled)
                if (GUILayout.Button("Your First Hull", _tab == Tab.FirstBoat ? _tabActiveStyle : _tabStyle)) _tab = Tab.FirstBoat;
            GUILayout.EndHorizontal();
        }

        private static void DrawHulls()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Each offered prefab is priced separately. A hull whose cost is invalid shows its
            // error and gets no button.
            List<string> hulls = NjordShipyard.OfferedHulls();

            if (hulls.Count == 0)
            {
                GUILayout.Label("There is nothing on the slipway.", _dimStyle);
                return;
            }

            Inventory inv = player.GetInventory();
            foreach (string prefab in hulls)
            {
                NjordShipyardCosts.Cost cost = NjordShipyardCosts.ForHull(prefab);
                GUILayout.Space(6f);
                GUILayout.Label(NjordShipyard.DisplayName(prefab), _hullStyle);
                if (!cost.IsValid)
                {
                    GUILayout.Label("   Not for sale — " + cost.Error + ".", _dimStyle);
                    continue;
                }
                bool affordable = DrawCost(inv, cost);
                GUILayout.BeginHorizontal();
                GUILayout.Space(12f);
                GUI.enabled = affordable;
                if (GUILayout.Button(affordable ? "Buy" : "Not enough", GUILayout.Width(140f)))
                {
                    // The closure captures this hull's prefab name, and the purchase runs later
                    // from OnGUI after drawing.
                    string hull = prefab;
                    _pending = () => BuyHull(hull);
                }
                // GUI.enabled is reset here so the next hull's label and later controls are not
                // greyed out.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        private static void BuyHull(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _trader == null) return;
            Vector3 traderPos = _trader.transform.position;
            // The new hull is launched at a point near the trader, facing along the direction from
            // the trader to that point.
            Vector3 launch = NjordHarbourSite.LaunchPointNear(traderPos);
            string result;
            // Success and failure both show NjordShipyard's result text.
            if (NjordShipyard.BuyHull(player, prefab, launch, launch - traderPos, out result))
                _message = result;
            else
                _message = result;
        }

        private static void DrawRefit()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The target comes from the cache. It may be a ship you stand on at any distance, or
            // the nearest ship within RefitReach.
            Ship ship = FindRefitTarget(player, out bool aboard);

            if (ship == null)
            {
                GUILayout.Label("Bring her alongside.", _hullStyle);
                GUILayout.Label("   Stand aboard the vessel you want refitted, or moor her here.", _dimStyle);
                return;
            }

            string name = NjordShipName.Get(ship);
            string hull = NjordShipyard.DisplayName(ship.gameObject.name);
            int tier = NjordShipTier.Get(ship);

            // A named ship reads "Name  (Hull)". A ship without a name shows only the hull's
            // display name.
            GUILayout.Label(string.IsNullOrEmpty(name) ? hull : name + "  (" + hull + ")", _hullStyle);
            GUILayout.Label(aboard ? "   Aboard." : "   Moored alongside.", _dimStyle);

            string carried = NjordShipTier.Stars(tier);
            GUILayout.Label("   Refit: " + (carried.Length > 0 ? carried : "none"), _lineStyle);

            // A ship already at MaxTier gets no price and no button.
            if (tier >= NjordShipTier.MaxTier)
            {
                GUILayout.Space(6f);
                GUILayout.Label("   She is as good as this harbour can make her.", _dimStyle);
                return;
            }

            // UpgradeCost supplies both the price and the tier the refit leads to. A null cost
            // falls back to the "no price is set" wording.
            NjordShipyardCosts.Cost cost = NjordShipyard.UpgradeCost(ship, out int targetTier);
            if (cost == null || !cost.IsValid)
            {
                GUILayout.Label("   She cannot be refitted here — " + (cost?.Error ?? "no price is set") + ".", _dimStyle);
                return;
            }

            NjordShipTier.TierStats target = NjordShipTier.StatsFor(targetTier);
            GUILayout.Space(6f);
            GUILayout.Label("   " + NjordShipTier.Stars(targetTier), _lineStyle);

            float baseSpeed = NjordShipSpeed.GetBaseMaxSpeedForShip(ship);
            // A base speed of zero or less means the hull has no speed cap, so no before-and-after
            // figure can be shown.
            if (baseSpeed <= 0f)
                GUILayout.Label("   Top speed:  no cap on this hull — the refit will not raise one.", _lineStyle);
            else
            {
                // Both speeds scale the same base. With base 8 m/s, a current multiplier of 1.0
                // and a target of 1.1, the line reads "8.0 → 8.8 m/s".
                float now = baseSpeed * NjordShipTier.StatsFor(tier).Speed;
                float next = baseSpeed * target.Speed;
                GUILayout.Label($"   Top speed:  {now:0.0} → {next:0.0} m/s", _lineStyle);
            }
            // The cargo part appears only when the target tier adds rows: 1 gives "+1 row", 2
            // gives "+2 rows".
            GUILayout.Label($"   Drive:      ×{target.Accel:0.00}        Hull:  ×{target.Health:0.00}" + (target.Cargo > 0 ? $"        Cargo:  +{target.Cargo} row{(target.Cargo == 1 ? "" : "s")}" : ""), _lineStyle);

            GUILayout.Space(4f);
            bool affordable = DrawCost(player.GetInventory(), cost);
            GUILayout.BeginHorizontal();
            GUILayout.Space(12f);
            GUI.enabled = affordable;
            if (GUILayout.Button(affordable ? "Refit" : "Not enough", GUILayout.Width(140f)))
            {
                // The refit acts on the ship found when the button was drawn, even if the cache
                // finds a different one before the action runs.
                Ship target2 = ship;
                _pending = () =>
                {
                    string result;
                    NjordShipyard.UpgradeShip(Player.m_localPlayer, target2, out result);
                    _message = result;
                };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A cached ship is reused for half a second of unscaled time. A null result is not cached,
        /// so while nothing is found the search runs on every call.
        /// </summary>
        private static Ship FindRefitTarget(Player player, out bool aboard)
        {
            // A found ship is kept for half a second rather than searched for on every draw.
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

        private static Ship FindRefitTargetNow(Player player, out bool aboard)
        {
            aboard = false;

            // Standing on a ship wins outright, whatever its distance from the trader.
            Ship under = player.GetStandingOnShip();
            if (under != null) { aboard = true; return under; }

            // Or alongside: the nearest vessel within reach of the player.
            Ship best = null;
            // Starting at RefitReach means a ship counts only if its transform is strictly closer
            // than 25. A collider can fall inside the sphere while its ship's origin lies further
            // away, and that ship is then skipped.
            float bestDist = RefitReach;
            try
            {
                Collider[] hits = Physics.OverlapSphere(player.transform.position, RefitReach);
                foreach (Collider c in hits)
                {
                    if (c == null) continue;
                    // Several colliders of one ship may be hit; each simply re-tests the same
                    // distance.
                    Ship ship = c.GetComponentInParent<Ship>();
                    if (ship == null) continue;
                    float dist = Vector3.Distance(player.transform.position, ship.transform.position);
                    if (dist < bestDist) { bestDist = dist; best = ship; }
                }
            }
            catch { }
            return best;
        }

        private static void DrawFirstBoat()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The hull comes from configuration, and "Raft" is used when that config entry is
            // missing.
            string hull = NjordConfig.Vendor_FirstBoat_Hull != null ? NjordConfig.Vendor_FirstBoat_Hull.Value : "Raft";

            GUILayout.Label("Every Viking gets one keel from me.", _hullStyle);
            GUILayout.Space(4f);
            GUILayout.Label("   A " + NjordShipyard.DisplayName(hull) + ", free, once — and she'll carry your name.", _lineStyle);
            GUILayout.Label("   \"" + NjordFirstBoat.BuildShipName(player.GetPlayerName()) + "\"", _lineStyle);
            GUILayout.Space(4f);
            GUILayout.Label("   Sink her and that is your own story to tell.", _dimStyle);
            GUILayout.Space(8f);

            GUILayout.BeginHorizontal();
            GUILayout.Space(12f);
            // The button is disabled while a request is outstanding, which prevents a second claim
            // until NjordFirstBoat clears RequestPending.
            GUI.enabled = !NjordFirstBoat.RequestPending;
            if (GUILayout.Button(NjordFirstBoat.RequestPending ? "Asking…" : "Claim her", GUILayout.Width(140f)))
                _pending = NjordFirstBoat.Request;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// Writes a cost line by line and reports whether you can pay it, in full.
        private static bool DrawCost(Inventory inventory, NjordShipyardCosts.Cost cost)
        {
            // Every line is drawn even after one falls short, so each shortfall is visible. An
            // empty cost counts as affordable.
            bool affordable = true;
            foreach (NjordShipyardCosts.CostLine line in cost.Lines)
            {
                int have = NjordShipyardCosts.Have(inventory, line);
                bool enough = have >= line.Amount;
                if (!enough) affordable = false;

                Color prev = GUI.color;
                GUI.color = enough ? Affordable : Short;
                // The amount is padded to five characters, so 20 becomes "   20" and the item
                // names line up.
                GUILayout.Label("      " + line.Amount.ToString().PadLeft(5) + "  " + line.Display + "   (you have " + have.ToString() + ")", _lineStyle);
                GUI.color = prev;
            }
            return affordable;
        }

        private static void CreateStylesIfNeeded()
        {
            GiltFrameTheme.EnsureBuilt(GiltFrameTheme.Gold, 1.0f, 0, 0);
            // The theme is ensured on every call. The styles are copied again on the first call,
            // or when the title style or its normal state has gone null.
            if (_stylesCreated && _titleStyle != null && _titleStyle.normal != null) return;
            _stylesCreated = true;
            _titleStyle = GiltFrameTheme.Title;
            _tabStyle = GiltFrameTheme.Button;
            _tabActiveStyle = GiltFrameTheme.Primary;
            _hullStyle = GiltFrameTheme.Header;
            _lineStyle = GiltFrameTheme.Value;
            _dimStyle = GiltFrameTheme.Note;
            _messageStyle = GiltFrameTheme.Key;
        }
    }
}
