/*
 * Lets the local player mark tamed creatures with a key, then moves the marked ones between a ship
 * and the shore through a request that the server checks. On the client, a per-frame watcher
 * tracks whether the player stands on a ship. After a short settle it gathers the marked tames
 * that are not on that ship, finds free deck spots by casting rays down over the ship's float box,
 * and sends their ids, spots and facings to the server. After the player steps off onto ground
 * that is not a ship, it does the same with open ground around the player. The server throttles
 * each sender, rechecks every entry against the requester's position, the hull box, the tamed
 * state and the range, hands accepted moves to NjordTameHold, and answers with one result per
 * creature. The client then drops the marks of moved creatures and reports refusals.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Carries tamed creatures the player has marked between their ship and
    /// the shore.
    ///
    /// The player marks a tame with the configured key (default U). Pressing
    /// it again on the same creature clears the mark. Once the player has
    /// stood aboard a ship for a moment, every marked tame that is not on that
    /// ship is asked onto free spots on its deck. Once they have stepped off
    /// onto solid ground, the marked tames on the ship they left are asked
    /// onto free ground beside them. The server checks each request before
    /// it moves anything, and answers with what it did.
    /// </summary>
    public static class NjordTames
    {
        /// <summary>
        /// Both RPCs carry one ZPackage whose first int is WireVersion, and each handler returns at
        /// once when that int differs, so a peer using another layout is ignored rather than
        /// misread.
        /// </summary>
        public const string RpcMove = "Njord_TameMove";
        public const string RpcReply = "Njord_TameMoveReply";
        public const int WireVersion = 1;

        /// <summary>
        /// Mode ints written on the wire. The server returns without any reply when the mode is
        /// neither of these.
        /// </summary>
        public const int ModeBoard = 0;
        public const int ModeAshore = 1;

        /// <summary>
        /// The client trims its picks to this many. The server stops reading entries once it holds
        /// this many distinct entries with finite spots, so any extra entries in the package are
        /// never read.
        /// </summary>
        public const int MaxPerRequest = 8;
        /// <summary>
        /// Minimum seconds between accepted requests from one sender. A request that comes too soon
        /// is dropped without a reply and does not renew the sender's timestamp.
        /// </summary>
        const float RequestInterval = 1f;

        /// <summary>Marks outlive the walk to the shore, so this has to be long.</summary>
        const float MarkLifetime = 600f;

        /// <summary>
        /// How long the player must be aboard, or off the ship, before the
        /// marked tames are gathered.
        /// </summary>
        const float BoardDelay = 0.7f;

        /// <summary>
        /// After stepping off, how long the player has to reach solid ground
        /// before the ashore request is given up.
        /// </summary>
        const float AshoreWindow = 20f;

        /// <summary>How far, flat, an ashore spot may be from the player.</summary>
        const float AshoreMaxDistance = 4f;

        /// <summary>
        /// AshoreMaxRise is the server's vertical limit between an ashore spot and the requester.
        /// AboveSea is the margin above sea level that an ashore spot must clear, and it is also
        /// added to the spacing in FarFromChosen. CapsizedUpY is the least world-y of the ship's up
        /// vector that the server accepts, and it also lifts the capsule bottom in HasRoom.
        /// </summary>
        const float AshoreMaxRise = 3f;
        const float AboveSea = 0.2f;
        const float CapsizedUpY = 0.15f;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. A new instance gets registered
        /// again, while repeated calls on the same instance do nothing.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Makes Tick log only its first exception until Shutdown resets this flag.
        /// </summary>
        static bool _tickFailedOnce;
        /// <summary>
        /// Time of the next mark prune. ClientTick pushes it 5 s ahead after each pass, so pruning
        /// does not run every frame.
        /// </summary>
        static float _nextPrune;

        // What the player is believed to be standing on, and since when.
        static Ship _aboard;
        /// <summary>
        /// When the current ship was first seen under the player. _boardSent limits the board
        /// request to one per stay aboard, and it resets when the ship changes or the player
        /// leaves.
        /// </summary>
        static float _aboardSince;
        static bool _boardSent;

        // The ship the player has just left. The gather waits until they
        // stand on something that is not a ship rather than firing the
        // instant they are off it.
        static Ship _leftShip;
        /// <summary>
        /// When the player stopped being aboard. The ashore gather may only fire between BoardDelay
        /// and AshoreWindow seconds after this time.
        /// </summary>
        static float _leftAt;

        // Diagnostics.
        internal static int Replies;
        internal static int MoveToRefused;
        internal static int JumpRefused;
        internal static int StayHeld;

        /// <summary>
        /// Layer masks built on first use by Masks, where zero means not yet built. The deck mask
        /// adds the vehicle layer so ship hulls are hit. The room mask also adds the character
        /// layers so HasRoom sees other creatures and players.
        /// </summary>
        static int _solidMask;
        static int _deckMask;
        static int _roomMask;

        /// <summary>
        /// The last status line written by WatchBoarding, which shows what the watcher saw on its
        /// latest frame.
        /// </summary>
        internal static string WatchState
        {
            get { return _watchState; }
        }

        public static bool Enabled
        {
            // Reads false while the config entry is unbound, so code that runs before the config
            // loads behaves as if the feature were off. On the server, the server's own value
            // decides whether requests are refused.
            get { return NjordConfig.Tames_Enable != null && NjordConfig.Tames_Enable.Value; }
        }

        public static bool DeckKeeping
        {
            // True only when the feature is on and the deck-keeping entry is bound and set.
            get { return Enabled && NjordConfig.Tames_DeckKeeping != null && NjordConfig.Tames_DeckKeeping.Value; }
        }

        static float Range
        {
            // Falls back to 24 when the entry is unbound. The client uses it to refuse marking far
            // creatures, and the server uses it as the greatest distance between a tame and the
            // requester.
            get { return NjordConfig.Tames_TransferRange != null ? NjordConfig.Tames_TransferRange.Value : 24f; }
        }

        /// <summary>
        /// Safe to call repeatedly: it returns for a null instance or the one already registered.
        /// If registration throws, _registeredOn stays unchanged, so the next call tries again.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || routed == _registeredOn) return;
            try
            {
                routed.Register<ZPackage>(RpcMove, RPC_Move);
                routed.Register<ZPackage>(RpcReply, RPC_Reply);
                _registeredOn = routed;
            }
            catch (System.Exception e)
            {
                NjordDebug.Warn("[Tames] Could not register the tame RPCs: " + e.Message);
            }
        }

        /// <summary>
        /// Resets everything kept for a session, on both client and server: marks, the per-sender
        /// throttle, the hull box cache, the boarding watcher and the last reply. It then asks
        /// NjordTameHold and NjordTameDeck to clear their own state.
        /// </summary>
        public static void Shutdown()
        {
            _tickFailedOnce = false;
            ClearMarks();
            _lastRequest.Clear();
            _hullBoxByPrefab.Clear();
            _aboard = null;
            _boardSent = false;
            _leftShip = null;
            LastReply.Clear();
            LastReplyMode = -1;

            // Release the held tames and the deck state.
            NjordTameHold.Clear();
            NjordTameDeck.Clear();
        }

        /// <summary>
        /// Runs every frame. The server updates the holds, and any peer with a local player runs
        /// the client side, so a host does both in the same call.
        /// </summary>
        public static void Tick(float dt)
        {
            try
            {
                if (ZNet.instance == null) return;

                // The server moves the tames, so it also keeps the holds on them.
                if (ZNet.instance.IsServer()) NjordTameHold.Update(Time.time);

                if (Player.m_localPlayer != null) ClientTick();
            }
            catch (System.Exception e)
            {
                // Say so once, then keep going: the next pass revalidates
                // everything it touches.
                if (!_tickFailedOnce)
                {
                    _tickFailedOnce = true;
                    NjordDebug.Warn(string.Format("[Tames] Tick failed (logged once): {0}", e));
                }
            }
        }

        // ------------------------------------------------------------- client

        static void ClientTick()
        {
            Player me = Player.m_localPlayer;
            float now = Time.time;

            if (now >= _nextPrune)
            {
                _nextPrune = now + 5f;
                PruneMarks(now);
            }

            // The shortcut fires only with exactly the modifiers it names.
            if (Enabled && Plugin.TameBoardKey != null && !InputBlocked(me) && IsDownExact(Plugin.TameBoardKey.Value))
                PressKey(me);

            // Runs even while the feature is off, so the aboard and left state stays current.
            // Sending is gated on Enabled inside.
            WatchBoarding(me, now);
        }

        /// <summary>
        /// True while the player cannot act or any text field, menu, inventory, store or map is
        /// open. This keeps the key from toggling a mark while the player types it into chat.
        /// </summary>
        static bool InputBlocked(Player player)
        {
            if (player == null) return true;
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible())
                return true;
            if (StoreGui.IsVisible() || Minimap.IsOpen()) return true;
            return false;
        }

        /// <summary>
        /// True when the configured shortcut is pressed right now with exactly
        /// the modifiers it names.
        /// </summary>
        static bool IsDownExact(KeyboardShortcut shortcut)
        {
            // The main key must go down this frame. Left and right modifiers count the same, and
            // any other key in Modifiers is ignored. For example, a plain U shortcut does not fire
            // on Shift+U, because anyShift is true while needShift is false.
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;

            bool needShift = false, needCtrl = false, needAlt = false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                switch (modifier)
                {
                    case KeyCode.LeftShift: case KeyCode.RightShift: needShift = true; break;
                    case KeyCode.LeftControl: case KeyCode.RightControl: needCtrl = true; break;
                    case KeyCode.LeftAlt: case KeyCode.RightAlt: needAlt = true; break;
                }
            }

            bool anyShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool anyCtrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool anyAlt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            return anyShift == needShift && anyCtrl == needCtrl && anyAlt == needAlt;
        }

        /// <summary>
        /// Text for on-screen hints. It gives "U" while the entry is unbound and "-" when no main
        /// key is set. Modifiers print as Shift+, Ctrl+ or Alt+, and other keys by their enum name,
        /// so LeftControl with U gives "Ctrl+U".
        /// </summary>
        public static string KeyText()
        {
            if (Plugin.TameBoardKey == null) return "U";
            KeyboardShortcut shortcut = Plugin.TameBoardKey.Value;
            if (shortcut.MainKey == KeyCode.None) return "-";
            StringBuilder text = new StringBuilder();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                switch (modifier)
                {
                    case KeyCode.LeftShift: case KeyCode.RightShift: text.Append("Shift+"); break;
                    case KeyCode.LeftControl: case KeyCode.RightControl: text.Append("Ctrl+"); break;
                    case KeyCode.LeftAlt: case KeyCode.RightAlt: text.Append("Alt+"); break;
                    default: text.Append(modifier).Append('+'); break;
                }
            }
            return text.Append(shortcut.MainKey).ToString();
        }

        /// <summary>How many tames are marked right now.</summary>
        public static int MarkCount { get { return _marks.Count; } }

        /// <summary>
        /// Tries the hover object's parent Character first and then the hover creature. Players and
        /// creatures that are not tamed are ignored.
        /// </summary>
        static void PressKey(Player player)
        {
            GameObject hover = player.GetHoverObject();
            Character creature = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (creature == null) creature = player.GetHoverCreature();
            if (creature == null || creature.IsPlayer() || !creature.IsTamed()) return;

            ToggleMark(creature);
        }

        /// <summary>
        /// Returns true only when a mark was added. Unmarking ignores range, tamed state and
        /// riders. Adding a mark needs a tamed creature with no rider within Range. Marks are keyed
        /// by ZDO id, so they outlive the creature unloading. The message says "ashore" when
        /// NjordTameDeck.ShipUnder finds a ship under the creature.
        /// </summary>
        public static bool ToggleMark(Character c)
        {
            Player player = Player.m_localPlayer;
            if (c == null || player == null || !Enabled) return false;

            ZNetView znv = c.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return false;
            ZDOID id = znv.GetZDO().m_uid;
            string name = SafeName(c);
            if (_marks.Remove(id))
            {
                Say(NjordText.L("njord_tame_unmarked", name));
                return false;
            }

            // The rest of the conditions only gate adding a mark.
            if (!c.IsTamed()) return false;
            Tameable tame = c.GetComponent<Tameable>();
            if (tame != null && tame.HaveRider()) return false;
            if (Vector3.Distance(player.transform.position, c.transform.position) > Range)
            {
                Say(NjordText.L("njord_tame_too_far", name));
                return false;
            }

            _marks[id] = new Mark { Name = name, At = Time.time };
            Say(NjordText.L(NjordTameDeck.ShipUnder(c) != null ? "njord_tame_marked_ashore" : "njord_tame_marked_board", name));
            // The burst is only a visual. A failure here is swallowed, and the mark stays set.
            try
            {
                NjordRuneVFX.SpawnBurst(c.transform.position + Vector3.up * Mathf.Max(0.5f, c.GetHeight() * 0.6f),
                                        NjordRuntimeConfig.Instance.VFX_Color, 12);
            }
            catch {}
            return true;
        }

        /// <summary>
        /// Lookup by network id, which works whether or not the creature is loaded on this client.
        /// </summary>
        public static bool IsMarked(ZDOID id) { return _marks.ContainsKey(id); }
        public static void ClearMarks() { _marks.Clear(); }

        /// <summary>Is this creature marked for the next sail or walk?</summary>
        public static bool IsMarked(Character c)
        {
            // False for a null creature or one without a valid net view.
            ZNetView znv = c != null ? c.GetComponent<ZNetView>() : null;
            return znv != null && znv.IsValid() && _marks.ContainsKey(znv.GetZDO().m_uid);
        }

        /// <summary>
        /// Expired ids are gathered first, because removing from a Dictionary while enumerating it
        /// throws. For example, a mark made at t=100 is older than MarkLifetime after t=700 and
        /// goes at the first prune after that.
        /// </summary>
        static void PruneMarks(float now)
        {
            if (_marks.Count == 0) return;
            _scratchIds.Clear();
            foreach (KeyValuePair<ZDOID, Mark> kv in _marks)
                if (now - kv.Value.At > MarkLifetime) _scratchIds.Add(kv.Key);
            foreach (ZDOID id in _scratchIds) _marks.Remove(id);
        }

        /// <summary>
        /// Prefers the localized hover name. If that is empty or throws, it uses the object name
        /// with "(Clone)" removed.
        /// </summary>
        static string SafeName(Character c)
        {
            try
            {
                string hover = c.GetHoverName();
                if (!string.IsNullOrEmpty(hover))
                    return (Localization.instance != null) ? Localization.instance.Localize(hover) : hover;
            }
            catch {}
            return c.name.Replace("(Clone)", "");
        }

        /// <summary>
        /// Shows text in the centre by default. Empty text and a missing player are skipped.
        /// </summary>
        static void Say(string text, MessageHud.MessageType where = MessageHud.MessageType.Center)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { Player.m_localPlayer?.Message(where, text); } catch {}
        }

        // ---------------------------------------------------------- boarding

        static void WatchBoarding(Player player, float now)
        {
            // A local ship does not count while the player is swimming or in water, unless they
            // are attached to it. Swimming beside a hull is therefore not treated as boarding.
            Ship ship = Ship.GetLocalShip();
            if (ship != null && (player.IsSwimming() || player.InWater()) && !player.IsAttachedToShip())
                ship = null;

            // Recorded for diagnostics, so a trigger that never fires can be seen.
            _watchState = string.Format("local ship {0}, aboard {1}, sent {2}, marks {3}, enabled {4}, swimming {5}, in water {6}",
                                        ship != null ? ship.name : Ship.GetLocalShip() != null ? "ignored: in the water" : "none",
                                        _aboard != null ? _aboard.name : "none", _boardSent, _marks.Count,
                                        Enabled, player.IsSwimming(), player.InWater());

            // Being aboard cancels any pending ashore gather, and a different ship restarts the
            // settle timer. _boardSent is set even when there are no marks, so tames marked later
            // during the same stay go only on the next boarding. For example, stepping aboard at
            // t=10 sends on the first frame at or after t=10.7.
            if (ship != null)
            {
                _leftShip = null;
                if (ship != _aboard)
                {
                    _aboard = ship;
                    _aboardSince = now;
                    _boardSent = false;
                }

                if (!_boardSent && now - _aboardSince >= BoardDelay)
                {
                    _boardSent = true;
                    if (_marks.Count > 0 && Enabled) SendBoard(player, ship);
                }
                return;
            }

            // First frame off the ship: the ship becomes the one just left, and the aboard state
            // resets.
            if (_aboard != null)
            {
                _leftShip = _aboard;
                _leftAt = now;
                _aboard = null;
                _boardSent = false;
            }

            // For example, leaving at t=50 sends nothing before t=50.7, gives up after t=70, and
            // in between sends on the first frame the player stands dry on ground that is not a
            // ship. A null ground collider also counts as ground.
            if (_leftShip == null) return;
            if (now - _leftAt > AshoreWindow) { _leftShip = null; return; }
            if (now - _leftAt < BoardDelay) return;
            if (!player.IsOnGround() || player.IsSwimming() || player.InWater()) return;

            // Standing on anything counts, except a ship.
            Collider ground = player.GetLastGroundCollider();
            if (ground != null && ground.GetComponentInParent<Ship>() != null) return;

            // The left ship is cleared before sending, so the ashore request fires at most once
            // per leaving.
            Ship left = _leftShip;
            _leftShip = null;
            if (_marks.Count > 0 && Enabled) SendAshore(player, left);
        }

        /// <summary>
        /// The tames to move this once: every marked creature that is not on
        /// this ship when boarding, or is on it when going ashore, nearest the
        /// player first and up to the wire's cap. A marked creature that is not
        /// loaded here is still sent when boarding, and left out going ashore.
        /// </summary>
        static void CollectMarked(Player player, Ship ship, bool wantOnShip)
        {
            // Fills the shared _picks list. A loaded creature is chosen when ShipUnder agrees with
            // wantOnShip. A creature not loaded here gets default size 0.6 by 1.2. Sizes are
            // clamped to radius 0.25 to 2.5 and height 0.5 to 4, which bounds the spacing and room
            // tests.
            _picks.Clear();
            foreach (KeyValuePair<ZDOID, Mark> kv in _marks)
            {
                GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(kv.Key) : null;
                Character creature = instance != null ? instance.GetComponent<Character>() : null;
                bool onShip = creature != null && NjordTameDeck.ShipUnder(creature) == ship;
                if (creature != null && onShip != wantOnShip) continue;
                if (creature == null && wantOnShip) continue;
                _picks.Add(new Pick
                {
                    Id = kv.Key,
                    C = creature,
                    Radius = creature != null ? Mathf.Clamp(creature.GetRadius(), 0.25f, 2.5f) : 0.6f,
                    Height = creature != null ? Mathf.Clamp(creature.GetHeight(), 0.5f, 4f) : 1.2f,
                    Name = kv.Value.Name
                });
            }
            Vector3 at = player.transform.position;
            // Unloaded creatures sort with float.MaxValue, so they come last and are the first cut
            // by the cap. For example, with 10 picks of which 2 are unloaded, the 8 nearest loaded
            // ones are kept.
            _picks.Sort((a, b) =>
            {
                float da = a.C != null ? (a.C.transform.position - at).sqrMagnitude : float.MaxValue;
                float db = b.C != null ? (b.C.transform.position - at).sqrMagnitude : float.MaxValue;
                return da.CompareTo(db);
            });
            if (_picks.Count > MaxPerRequest) _picks.RemoveRange(MaxPerRequest, _picks.Count - MaxPerRequest);
        }

        /// <summary>
        /// Writes the version, the mode, the ship id, the count and then a nested package of id,
        /// spot and rotation triples. Picks without a spot are reported and skipped, and the count
        /// written is only the entries actually written, so the server reads exactly that many.
        /// Every tame faces the ship's flattened forward.
        /// </summary>
        static void SendBoard(Player player, Ship ship)
        {
            ZNetView shipView = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (shipView == null || !shipView.IsValid()) return;
            if (ZRoutedRpc.instance == null) return;

            CollectMarked(player, ship, false);
            if (_picks.Count == 0) return;

            List<Vector3> spots = DeckSpots(ship, player, _picks);
            ZPackage pkg = new ZPackage();
            int given = 0;
            ZPackage list = new ZPackage();
            for (int i = 0; i < _picks.Count; i++)
            {
                if (i >= spots.Count || float.IsNaN(spots[i].x))
                {
                    Say(NjordText.L("njord_tame_no_room", _picks[i].Name), MessageHud.MessageType.TopLeft);
                    continue;
                }
                Quaternion rot = Quaternion.LookRotation(Flat(ship.transform.forward));
                list.Write(_picks[i].Id);
                list.Write(spots[i]);
                list.Write(rot);
                given++;
            }
            if (given == 0) return;
            pkg.Write(WireVersion);
            pkg.Write(ModeBoard);
            pkg.Write(shipView.GetZDO().m_uid);
            pkg.Write(given);
            pkg.Write(list);

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcMove, pkg);
            NjordDebug.Info(string.Format("[Tames] Asked to bring {0} tame(s) aboard {1}.", given, ship.name));
        }

        /// <summary>
        /// Same layout as SendBoard. The ship id is None when the ship's view is invalid, and the
        /// server ignores the ship id in this mode. Each tame faces from the player towards its
        /// spot, or the player's forward when the spot is straight above or below them.
        /// </summary>
        static void SendAshore(Player player, Ship ship)
        {
            if (ship == null || ZRoutedRpc.instance == null) return;
            ZNetView shipView = ship.GetComponent<ZNetView>();

            CollectMarked(player, ship, true);
            if (_picks.Count == 0) return;

            List<Vector3> spots = LandSpots(player, ship, _picks);
            ZPackage list = new ZPackage();
            int given = 0;
            for (int i = 0; i < _picks.Count; i++)
            {
                if (i >= spots.Count || float.IsNaN(spots[i].x))
                {
                    Say(NjordText.L("njord_tame_no_room", _picks[i].Name), MessageHud.MessageType.TopLeft);
                    continue;
                }
                Quaternion rot = Quaternion.LookRotation(Flat(spots[i] - player.transform.position, player.transform.forward));
                list.Write(_picks[i].Id);
                list.Write(spots[i]);
                list.Write(rot);
                given++;
            }
            if (given == 0) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(WireVersion);
            pkg.Write(ModeAshore);
            pkg.Write(shipView != null && shipView.IsValid() ? shipView.GetZDO().m_uid : ZDOID.None);
            pkg.Write(given);
            pkg.Write(list);

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcMove, pkg);
            NjordDebug.Info(string.Format("[Tames] Asked to set {0} tame(s) ashore.", given));
        }

        /// <summary>
        /// Drops y and normalizes. A near-zero vector uses the flattened fallback, and when that is
        /// also zero the result is world forward, so LookRotation never receives a zero vector. For
        /// example, (0,5,0) with no fallback gives Vector3.forward.
        /// </summary>
        static Vector3 Flat(Vector3 v, Vector3 fallback = default(Vector3))
        {
            v.y = 0f;
            if (v.sqrMagnitude < 0.0001f) { v = fallback; v.y = 0f; }
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// Built once. _solidMask being nonzero marks the masks as ready for later calls.
        /// </summary>
        static void Masks()
        {
            if (_solidMask != 0) return;
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            _deckMask = _solidMask | LayerMask.GetMask("vehicle");
            _roomMask = _deckMask | LayerMask.GetMask("character", "character_net", "character_noenv", "player");
        }

        /// <summary>
        /// True for the mast, the sail, the ladders and the other fixtures
        /// that ride the ship but are not its deck, judged by the names of the
        /// collider's object and its parents up to the ship.
        /// </summary>
        static bool IsRigging(Collider col)
        {
            // Walks from the collider up to, but not including, the object that carries the Ship,
            // and tests each lower-cased name for a fragment anywhere in it. A collider on an
            // object named "MastTop" therefore counts as rigging.
            for (Transform t = col.transform; t != null && t.GetComponent<Ship>() == null; t = t.parent)
            {
                string name = t.name.ToLowerInvariant();
                foreach (string word in Rigging)
                    if (name.Contains(word)) return true;
            }
            return false;
        }

        // Name fragments, matched against the lower-cased object names.
        static readonly string[] Rigging = { "mast", "sail", "rig", "ladder", "post", "pole", "spar" };
        /// <summary>
        /// Shared result buffers for the non-allocating physics queries. A query reports at most 16
        /// hits, and any beyond that are not seen.
        /// </summary>
        static readonly Collider[] _overlap = new Collider[16];
        /// <summary>
        /// The trail from the latest DeckSpots call: candidate count, deck level, and for each pick
        /// how many points each test refused.
        /// </summary>
        internal static string LastSpotStats = "";
        static readonly RaycastHit[] _rayHits = new RaycastHit[16];

        /// <summary>
        /// RaycastNonAlloc does not return hits in any set order, so DeckHit sorts them nearest
        /// first with this comparer.
        /// </summary>
        sealed class HitByDistance : IComparer<RaycastHit>
        {
            public static readonly HitByDistance Instance = new HitByDistance();
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }

        /// <summary>
        /// Checks a capsule along up, running from radius+0.15 above the spot to height−radius,
        /// never lower than the bottom, with the radius shrunk by 10%. For radius 1 and height 2,
        /// both ends sit 1.15 up with radius 0.9, so the lowest point is 0.25 above the surface and
        /// clears the boards it stands on. Any hit that does not belong to the creature itself
        /// blocks the spot.
        /// </summary>
        static bool HasRoom(Vector3 at, Vector3 up, float radius, float height, Character self)
        {
            float r = radius * 0.9f; // a touch of slack where the deck meets the rail
            Vector3 bottom = at + up * (radius + CapsizedUpY);
            Vector3 top = at + up * Mathf.Max(radius + CapsizedUpY, height - radius);
            int n = Physics.OverlapCapsuleNonAlloc(bottom, top, r, _overlap, _roomMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _overlap[i];
                if (col == null) continue;
                if (self != null && col.GetComponentInParent<Character>() == self) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when nothing already chosen is within both creatures' width
        /// of this point, so no two tames are sent to the same spot.
        /// </summary>
        static bool FarFromChosen(List<Vector3> chosen, List<Pick> picks, Vector3 at, float radius)
        {
            // chosen and picks are aligned by index, so picks[i] is the creature given chosen[i],
            // and NaN entries were never placed. The least spacing is the sum of the two radii
            // plus 0.2, and never under 0.9. For example, radii 0.6 and 0.6 need 1.4, while radii
            // 0.25 and 0.25 give 0.7, which is raised to 0.9.
            for (int i = 0; i < chosen.Count; i++)
            {
                if (float.IsNaN(chosen[i].x)) continue;
                float least = Mathf.Max(0.9f, radius + picks[i].Radius + AboveSea);
                if ((chosen[i] - at).sqrMagnitude < least * least) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns one entry per pick in pick order, with NaN x meaning no spot was found. With no
        /// float collider, every entry is NaN.
        /// </summary>
        static List<Vector3> DeckSpots(Ship ship, Player player, List<Pick> picks)
        {
            Masks();
            List<Vector3> spots = new List<Vector3>();

            BoxCollider box = ship.m_floatCollider;
            if (box == null)
            {
                for (int i = 0; i < picks.Count; i++) spots.Add(new Vector3(float.NaN, 0f, 0f));
                return spots;
            }
            Transform frame = box.transform;
            Vector3 up = ship.transform.up;

            // The whole deck, sampled down onto its boards from well above.
            //
            // The deck level is the median height of the hits rather than the
            // first one, so rail caps and gear above the boards don't set it.
            List<Vector3> hits = new List<Vector3>();
            // Samples in the box's local frame every 0.5 m, starting 0.3 inside each side, and
            // casts along −up from 4 m above the top face. For example, a box 3 wide gives x =
            // −1.2, −0.7, −0.2, 0.3 and 0.8; the next step, 1.3, passes the limit of 1.2.
            Vector3 center = box.center;
            Vector3 size = box.size;
            for (float x = center.x - size.x * 0.5f + 0.3f; x <= center.x + size.x * 0.5f - 0.3f; x += 0.5f)
                for (float z = center.z - size.z * 0.5f + 0.3f; z <= center.z + size.z * 0.5f - 0.3f; z += 0.5f)
                {
                    Vector3 point, normal;
                    if (!DeckHit(frame.TransformPoint(new Vector3(x, center.y + size.y * 0.5f, z)) + up * 4f,
                                 -up, ship, out point, out normal)) continue;
                    if (Vector3.Dot(normal, up) < 0.6f) continue; // a strut, not a deck
                    hits.Add(point);
                }

            Vector3 me = player.transform.position;
            // Nearest to the player first, so each pick takes the closest point that passes every
            // test.
            hits.Sort((a, b) => (a - me).sqrMagnitude.CompareTo((b - me).sqrMagnitude));

            const float nearPlayer = 0.6f;
            StringBuilder trail = new StringBuilder();
            List<float> tops = new List<float>();
            // Heights along the ship's up, measured from the box's origin, which is the same
            // reference OpenDeck uses. The median is tops[Count/2]: for 0.9, 1.0, 1.0, 1.1 and 2.5
            // it gives 1.0, so one rail cap does not raise the level.
            foreach (Vector3 p in hits) tops.Add(Vector3.Dot(p - frame.position, up));
            tops.Sort();
            float deckLevel = tops.Count > 0 ? tops[tops.Count / 2] : 0f;
            trail.Append($"{hits.Count} candidate(s), deck level {deckLevel:0.00}, feet {Vector3.Dot(me - frame.position, up):0.00}");

            // Tests run from cheapest to dearest. The point must lie horizontally at least 0.6
            // plus the radius from the player, keep spacing from earlier choices, be open deck,
            // and have room. The found point is raised 0.05 along up.
            foreach (Pick pick in picks)
            {
                Vector3 found = new Vector3(float.NaN, 0f, 0f);
                int byMe = 0, crowded = 0, noRoom = 0;
                int[] openDeck = new int[OpenDeckReasons.Length];
                foreach (Vector3 at in hits)
                {
                    if (Flat2(at - me) < nearPlayer + pick.Radius) { byMe++; continue; }
                    if (!FarFromChosen(spots, picks, at, pick.Radius)) { crowded++; continue; }
                    int why = OpenDeck(at, box, up, deckLevel, pick.Radius);
                    if (why != 0) { openDeck[why]++; continue; }
                    if (!HasRoom(at, up, pick.Radius, pick.Height, pick.C)) { noRoom++; continue; }
                    found = at + up * 0.05f;
                    break;
                }
                // NaN entries are added too, which keeps spots aligned by index with picks for
                // FarFromChosen and for the senders.
                spots.Add(found);
                trail.Append($"; {pick.Name}: {(float.IsNaN(found.x) ? "none" : "found")} " +
                             $"(by me {byMe}, crowded {crowded}, no room {noRoom}");
                for (int w = 1; w < openDeck.Length; w++) trail.Append($", {OpenDeckReasons[w]} {openDeck[w]}");
                trail.Append(")");
            }
            LastSpotStats = trail.ToString();
            NjordDebug.Info("[Tames] Deck spots on " + ship.name + ": " + LastSpotStats);
            return spots;
        }

        /// <summary>
        /// Why a spot on the deck does not hold a creature, so the diagnostic
        /// says which of the two tests is refusing when none is found.
        /// 0 is open deck; 1 is above the deck's own level; 2 is towards the
        /// side, without room for the animal's own width inside the hull box.
        /// </summary>
        static readonly string[] OpenDeckReasons = { "ok", "above the deck", "at the side" };

        /// <summary>
        /// Is this on the deck itself, with room for the creature inside the
        /// hull box: not above the deck's level, and not so near the box's
        /// sides that the creature's width would reach past them.
        /// </summary>
        static int OpenDeck(Vector3 at, BoxCollider box, Vector3 up, float deckLevel, float radius)
        {
            // Returns an index into OpenDeckReasons. With deck level 1.0, a point at height 1.5
            // gives 1. With a half-width of 1.5 and radius 0.6, any point beyond 0.9 from the
            // centre gives 2. A radius under 0.3 still keeps 0.3 clear of the sides.
            if (Vector3.Dot(at - box.transform.position, up) > deckLevel + 0.35f) return 1;
            Vector3 local = box.transform.InverseTransformPoint(at) - box.center;
            Vector3 half = box.size * 0.5f;
            float clear = Mathf.Max(0.3f, radius);
            return Mathf.Abs(local.x) > half.x - clear || Mathf.Abs(local.z) > half.z - clear ? 2 : 0;
        }

        /// <summary>
        /// Horizontal length, with the vertical part ignored.
        /// </summary>
        static float Flat2(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// A ray that reports the nearest hit on the ship's own colliders,
        /// skipping its rigging. If the first thing struck belongs to
        /// something else, the column is given up.
        /// </summary>
        static bool DeckHit(Vector3 origin, Vector3 down, Ship ship, out Vector3 point, out Vector3 normal)
        {
            // The ray reaches 10 m, which is 6 m below the float box's top face when started from
            // DeckSpots. The nearest hit on this ship that is not rigging wins. Terrain, a dock or
            // another ship struck first ends the column with no point.
            point = normal = Vector3.zero;
            int n = Physics.RaycastNonAlloc(origin, down, _rayHits, 10f, _deckMask, QueryTriggerInteraction.Ignore);
            if (n <= 0) return false;
            System.Array.Sort(_rayHits, 0, n, HitByDistance.Instance);
            for (int i = 0; i < n; i++)
            {
                Collider col = _rayHits[i].collider;
                if (col == null) continue;
                if (col.GetComponentInParent<Ship>() != ship) return false;
                // Rigging between the ray's start and the deck is not a reason
                // to give up on the column.
                if (IsRigging(col)) continue;
                point = _rayHits[i].point;
                normal = _rayHits[i].normal;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Spots on level ground around the player, above the water and clear
        /// of the player, one per creature.
        /// </summary>
        static List<Vector3> LandSpots(Player player, Ship ship, List<Pick> picks)
        {
            // Probes 16 directions 22.5° apart at 1.6, 2.4 and 3.2 m, each casting down from 3 m
            // above the player's height to 4 m below it. These limits stay inside the server's 4 m
            // horizontal and 3 m vertical limits.
            Masks();
            List<Vector3> spots = new List<Vector3>();
            Vector3 me = player.transform.position;
            Vector3 away = ship != null ? Flat(me - ship.transform.position, player.transform.forward) : Flat(player.transform.forward);

            // Falls back to a sea level of 30 when ZoneSystem has no instance.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            List<(Vector3 point, float score)> pool = new List<(Vector3 point, float score)>();
            foreach (float dist in new[] { 1.6f, 2.4f, 3.2f })
                for (int k = 0; k < 16; k++)
                {
                    float a = k * Mathf.PI / 8f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 at = new Vector3(me.x + dir.x * dist, me.y + 3f, me.z + dir.z * dist);
                    RaycastHit hit;
                    if (!Physics.Raycast(at, Vector3.down, out hit, 7f, _deckMask, QueryTriggerInteraction.Ignore)) continue;
                    if (hit.collider.attachedRigidbody != null) continue; // a ship moving past is not ground
                    // Slopes steeper than a normal with y of 0.6 are refused.
                    if (hit.normal.y < 0.6f) continue;
                    if (Mathf.Abs(hit.point.y - me.y) > 2.5f) continue; // not on a different level
                    if (hit.point.y < sea + AboveSea + 0.05f) continue; // below the sea level
                    if (hit.point.y < Floating.GetLiquidLevel(hit.point, 1f) + 0.1f) continue; // in water by another
                    // Prefer near spots on the side away from the ship.
                    pool.Add((hit.point, dist - 0.8f * Vector3.Dot(dir, away)));
                }
            // Lowest score first. For example, a spot 1.6 m straight away from the ship scores
            // 0.8, and one 1.6 m towards it scores 2.4, which equals a spot 3.2 m away from the
            // ship.
            pool.Sort((a, b) => a.score.CompareTo(b.score));

            // Same per-pick pass as on the deck, but with world up, a raise of 0.1 and no
            // open-deck test. Each pick takes the best-scored free spot.
            foreach (Pick pick in picks)
            {
                Vector3 found = new Vector3(float.NaN, 0f, 0f);
                foreach (var candidate in pool)
                {
                    if (Flat2(candidate.point - me) < 0.6f + pick.Radius) continue;
                    if (!FarFromChosen(spots, picks, candidate.point, pick.Radius)) continue;
                    if (!HasRoom(candidate.point, Vector3.up, pick.Radius, pick.Height, pick.C)) continue;
                    found = candidate.point + Vector3.up * 0.1f;
                    break;
                }
                spots.Add(found);
            }
            return spots;
        }

        // ------------------------------------------------------------ replies

        static void RPC_Reply(long sender, ZPackage pkg)
        {
            // Reads at most 16 entries whatever count says. A version mismatch returns before
            // LastReply is touched. A success drops the mark. A refusal keeps it for the next
            // trip, unless the creature is not tamed. The server sends English text, so detail is
            // compared with this side's English form.
            if (pkg == null) return;
            try
            {
                if (pkg.ReadInt() != WireVersion) return;
                int mode = pkg.ReadInt();
                int count = pkg.ReadInt();
                LastReply.Clear();
                LastReplyMode = mode;
                Replies++;
                int moved = 0;
                for (int i = 0; i < count && i < 16; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    bool ok = pkg.ReadBool();
                    string detail = pkg.ReadString();
                    LastReply.Add((id, ok, detail));
                    Mark mark;
                    string name = _marks.TryGetValue(id, out mark) ? mark.Name : NameOf(id);
                    if (ok)
                    {
                        moved++;
                        _marks.Remove(id);
                    }
                    else
                    {
                        // A creature that is not tame will never be moved, so its mark goes.
                        if (detail == NjordText.En("njord_wire_tame_not_tamed")) _marks.Remove(id);
                        Say(NjordText.L("njord_tame_refused", name, NjordText.FromWire(detail)), MessageHud.MessageType.TopLeft);
                    }
                }
                // One summary message per reply, chosen by mode, and none when nothing moved.
                if (moved > 0 && mode == ModeBoard) Say(NjordText.Count("njord_tame_boarded", moved));
                else if (moved > 0) Say(NjordText.Count("njord_tame_ashore", moved));
            }
            catch (System.Exception e)
            {
                NjordDebug.Warn("[Tames] Could not read the server's answer: " + e.Message);
            }
        }

        /// <summary>
        /// Used when a reply names a creature that is no longer marked. Gives "?" when it is not
        /// loaded here.
        /// </summary>
        static string NameOf(ZDOID id)
        {
            try
            {
                GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character creature = instance != null ? instance.GetComponent<Character>() : null;
                if (creature != null) return SafeName(creature);
            }
            catch {}
            return "?";
        }

        // ------------------------------------------------------------- server

        static void RPC_Move(long sender, ZPackage pkg)
        {
            // Only the server acts on this request. The throttle comes before any parsing. For
            // example, requests at 10.0, 10.5 and 11.0: the second is dropped and leaves the stamp
            // at 10.0, and the third passes because 1.0 is not less than 1.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || ZDOMan.instance == null) return;
            try
            {
                float now = Time.time;
                float last;
                if (_lastRequest.TryGetValue(sender, out last) && now - last < RequestInterval)
                {
                    NjordDebug.Info(string.Format("[Tames] A second request from {0} inside {1:0} s was dropped.", sender, RequestInterval));
                    return;
                }
                _lastRequest[sender] = now;

                // Reads in the order the senders write. A short or malformed package throws, is
                // caught, and gets no reply.
                if (pkg.ReadInt() != WireVersion) return;
                int mode = pkg.ReadInt();
                ZDOID shipId = pkg.ReadZDOID();
                int count = pkg.ReadInt();
                ZPackage list = pkg.ReadPackage();
                if (mode != ModeBoard && mode != ModeAshore) return;

                // Duplicate ids and spots that are not finite are dropped without an entry, so the
                // reply can list fewer creatures than the client sent.
                List<Ask> asks = new List<Ask>();
                HashSet<ZDOID> seen = new HashSet<ZDOID>();
                for (int i = 0; i < count && asks.Count < MaxPerRequest; i++)
                {
                    Ask ask = new Ask { Id = list.ReadZDOID(), Spot = list.ReadVector3(), Rot = list.ReadQuaternion() };
                    if (seen.Add(ask.Id) && IsFinite(ask.Spot)) asks.Add(ask);
                }

                List<(ZDOID id, bool ok, string detail)> results = new List<(ZDOID id, bool ok, string detail)>();
                // When the server has the feature off, every entry is refused with the same
                // reason.
                if (!Enabled)
                {
                    foreach (Ask ask in asks) results.Add((ask.Id, false, NjordText.En("njord_wire_tame_off")));
                    Reply(sender, mode, results);
                    return;
                }

                // A sender with no character gets no reply at all.
                ZDO who = RequesterZdo(sender);
                if (who == null)
                {
                    NjordDebug.Info(string.Format("[Tames] Request from {0}, who has no character in this world: dropped.", sender));
                    return;
                }
                Vector3 whoPos = who.GetPosition();

                ZDO ship = null;
                Bounds hull = default(Bounds);
                string refuseAll = null;
                // In board mode, one reason refuses everything: the ship is missing or not a ship
                // with a hull box, it is capsized, or the requester stands outside its hull with a
                // 1 m margin. Ashore mode ignores the ship id.
                if (mode == ModeBoard)
                {
                    ship = shipId.IsNone() ? null : ZDOMan.instance.GetZDO(shipId);
                    Bounds? box = ship != null ? HullBox(ship.GetPrefab()) : null;
                    if (ship == null || !ship.IsValid() || !box.HasValue)
                    {
                        refuseAll = NjordText.En("njord_wire_tame_not_aboard");
                    }
                    else
                    {
                        hull = box.Value;
                        if ((ship.GetRotation() * Vector3.up).y < CapsizedUpY)
                            refuseAll = NjordText.En("njord_wire_tame_capsized");
                        else if (!InHull(ship, hull, whoPos, 1f))
                            refuseAll = NjordText.En("njord_wire_tame_not_aboard");
                    }
                }

                float range = Range;
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                foreach (Ask ask in asks)
                {
                    ZDO tame = null;
                    // A ship-wide reason overrides the per-tame check. For ashore, a requester at
                    // (0,35,0) with a spot at (3,36,3) has a horizontal offset of about 4.24,
                    // which is over 4, so the spot is refused.
                    string why = refuseAll ?? CheckTame(ask.Id, whoPos, range, out tame);
                    if (why == null)
                    {
                        if (mode == ModeBoard)
                        {
                            if (!InHull(ship, hull, ask.Spot, 1f)) why = NjordText.En("njord_wire_tame_bad_spot");
                        }
                        else
                        {
                            Vector3 offset = ask.Spot - whoPos;
                            if (new Vector2(offset.x, offset.z).magnitude > AshoreMaxDistance || Mathf.Abs(offset.y) > AshoreMaxRise
                                || ask.Spot.y < sea + AboveSea)
                                why = NjordText.En("njord_wire_tame_bad_spot");
                        }
                    }
                    if (why == null)
                    {
                        // Only an upright facing is used. For board mode, the spot and facing are
                        // also expressed in the ship's own frame from its ZDO position and
                        // rotation, and passed with the ship. Ashore passes no ship. A false
                        // result from Move reports the tame as busy.
                        Quaternion rot = Normalised(ask.Rot);
                        bool moved;
                        if (mode == ModeBoard)
                        {
                            Quaternion shipRot = ship.GetRotation();
                            Vector3 localSpot = Quaternion.Inverse(shipRot) * (ask.Spot - ship.GetPosition());
                            Quaternion localRot = Quaternion.Inverse(shipRot) * rot;
                            moved = NjordTameHold.Move(tame, ask.Spot, rot, ship, localSpot, localRot);
                        }
                        else
                        {
                            moved = NjordTameHold.Move(tame, ask.Spot, rot, null, Vector3.zero, Quaternion.identity);
                        }
                        if (!moved) why = NjordText.En("njord_wire_tame_busy");
                    }
                    // An accepted entry carries an empty detail.
                    results.Add((ask.Id, why == null, why ?? string.Empty));
                }

                int done = 0;
                foreach (var result in results)
                    if (result.ok) done++;
                NjordDebug.Info(string.Format("[Tames] {0} for {1}: {2} of {3} moved.",
                                              mode == ModeBoard ? "Board" : "Ashore", sender, done, results.Count));
                Reply(sender, mode, results);
            }
            catch (System.Exception e)
            {
                NjordDebug.Warn("[Tames] A tame request could not be answered: " + e.Message);
            }
        }

        /// <summary>
        /// Why this creature cannot be moved for a player standing at whoPos,
        /// or null when it can.
        /// </summary>
        static string CheckTame(ZDOID id, Vector3 whoPos, float range, out ZDO tame)
        {
            // Checks in order. A missing ZDO reads as too far. A prefab that is not a Character,
            // or is a Player, reads as not tamed, as does one that is neither flagged tamed nor
            // starts tamed. A held creature or one with a nonzero user reads as busy. A creature
            // beyond range reads as too far.
            tame = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (tame == null || !tame.IsValid()) return NjordText.En("njord_wire_tame_too_far");

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(tame.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null)
                return NjordText.En("njord_wire_tame_not_tamed");

            Tameable tameable = prefab.GetComponent<Tameable>();
            if (!tame.GetBool(ZDOVars.s_tamed, false) && !(tameable != null && tameable.m_startsTamed))
                return NjordText.En("njord_wire_tame_not_tamed");

            if (NjordTameHold.IsHeld(id)) return NjordText.En("njord_wire_tame_busy");
            if (tame.GetLong(ZDOVars.s_user, 0L) != 0L) return NjordText.En("njord_wire_tame_busy");
            if (Vector3.Distance(tame.GetPosition(), whoPos) > range) return NjordText.En("njord_wire_tame_too_far");
            return null;
        }

        /// <summary>
        /// Mirrors the layout RPC_Reply reads and goes only to the requesting peer. A send failure
        /// is swallowed.
        /// </summary>
        static void Reply(long peer, int mode, List<(ZDOID id, bool ok, string detail)> results)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(mode);
                pkg.Write(results.Count);
                foreach (var result in results)
                {
                    pkg.Write(result.id);
                    pkg.Write(result.ok);
                    pkg.Write(result.detail ?? string.Empty);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcReply, pkg);
            }
            catch {}
        }

        /// <summary>The character of the peer who sent a request, if any.</summary>
        static ZDO RequesterZdo(long sender)
        {
            // A sender equal to this machine's session id is the host's own request, so the local
            // character id is used. Any other peer must be ready for its character id to count.
            ZDOID character = ZDOID.None;
            if (sender == ZDOMan.GetSessionID())
            {
                character = ZNet.instance.LocalPlayerCharacterID;
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null && peer.IsReady()) character = peer.m_characterID;
            }
            return character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
        }

        /// <summary>
        /// The ship prefab's float box, in the ship's own frame, cached per
        /// prefab. Null when the prefab is not a ship with a float collider.
        /// </summary>
        internal static Bounds? HullBox(int prefabHash)
        {
            // A null result is cached as well, so a prefab that is not a ship is looked up once.
            // The eight float box corners are taken through the box's transform into the prefab
            // root's frame, so a rotated or offset box child still gives a box aligned to the
            // ship. An exception also caches null.
            Bounds? cached;
            if (_hullBoxByPrefab.TryGetValue(prefabHash, out cached)) return cached;

            Bounds? result = null;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
                if (ship != null && ship.m_floatCollider != null)
                {
                    BoxCollider box = ship.m_floatCollider;
                    Transform root = prefab.transform;
                    Bounds bounds = default(Bounds);
                    bool first = true;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 sign = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f,
                                                   (corner & 2) == 0 ? -0.5f : 0.5f,
                                                   (corner & 4) == 0 ? -0.5f : 0.5f);
                        Vector3 world = box.transform.TransformPoint(box.center + Vector3.Scale(box.size, sign));
                        Vector3 local = root.InverseTransformPoint(world);
                        if (first)
                        {
                            bounds = new Bounds(local, Vector3.zero);
                            first = false;
                        }
                        else
                        {
                            bounds.Encapsulate(local);
                        }
                    }
                    result = bounds;
                }
            }
            catch {}
            _hullBoxByPrefab[prefabHash] = result;
            return result;
        }

        /// <summary>
        /// Is this world point inside the ship's hull box, with a margin on
        /// the sides, some room below and more above the deck.
        /// </summary>
        internal static bool InHull(ZDO ship, Bounds box, Vector3 world, float margin)
        {
            // Uses the ZDO's rotation and position, so it works without a loaded ship. The sides
            // get the given margin, the bottom 1.5 m and the top 4 m. For example, with a box top
            // at local y 2, points up to y 6 pass.
            Vector3 local = Quaternion.Inverse(ship.GetRotation()) * (world - ship.GetPosition());
            return local.x >= box.min.x - margin && local.x <= box.max.x + margin
                && local.z >= box.min.z - margin && local.z <= box.max.z + margin
                && local.y >= box.min.y - 1.5f && local.y <= box.max.y + 4f;
        }

        /// <summary>
        /// Rejects NaN and infinity, including the NaN x the client uses to mean no spot.
        /// </summary>
        static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>An upright rotation facing the way the given one does, or identity if it is unusable.</summary>
        static Quaternion Normalised(Quaternion q)
        {
            // A near-zero or NaN length gives identity. Otherwise pitch and roll are dropped by
            // flattening the facing, and a facing straight up or down becomes world forward.
            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (length < 0.0001f || float.IsNaN(length)) return Quaternion.identity;
            Quaternion unit = new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
            return Quaternion.LookRotation(Flat(unit * Vector3.forward));
        }

        /// <summary>
        /// _marks is client state keyed by creature ZDO id. _scratchIds is reused by PruneMarks.
        /// _lastRequest is server state per sender, kept until Shutdown. _hullBoxByPrefab holds
        /// results per prefab hash, including null.
        /// </summary>
        static readonly Dictionary<ZDOID, Mark> _marks = new Dictionary<ZDOID, Mark>();
        static readonly List<ZDOID> _scratchIds = new List<ZDOID>();
        static readonly Dictionary<long, float> _lastRequest = new Dictionary<long, float>();
        static readonly Dictionary<int, Bounds?> _hullBoxByPrefab = new Dictionary<int, Bounds?>();

        // Diagnostics.
        static string _watchState = "";
        /// <summary>
        /// LastReply holds the entries of the latest reply whose version matched. LastReplyMode
        /// stays −1 until the first one arrives.
        /// </summary>
        internal static readonly List<(ZDOID id, bool ok, string detail)> LastReply = new List<(ZDOID id, bool ok, string detail)>();
        internal static int LastReplyMode = -1;

        /// <summary>
        /// The display name taken when marked, and the Time.time of marking that PruneMarks
        /// measures expiry from.
        /// </summary>
        sealed class Mark
        {
            public string Name;
            public float At;
        }

        /// <summary>
        /// One entry as the server reads it, before any check.
        /// </summary>
        struct Ask
        {
            public ZDOID Id;
            public Vector3 Spot;
            public Quaternion Rot;
        }

        /// <summary>
        /// C is null when the creature is not loaded on this client. Radius and Height are clamped,
        /// or hold the defaults.
        /// </summary>
        struct Pick
        {
            public ZDOID Id;
            public Character C;
            public float Radius;
            public float Height;
            public string Name;
        }

        /// <summary>
        /// Filled by CollectMarked and read by the senders and the spot finders. Entry i of a spot
        /// list belongs to _picks[i].
        /// </summary>
        readonly static List<Pick> _picks = new List<Pick>();
    }
}
