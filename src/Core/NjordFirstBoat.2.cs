/*
 * Gives each player one free boat hull, decided by the server and recorded on disk. The client's
 * Request sends a versioned package with the player's id, name, the speaker's position, a nearby
 * launch point and a facing. The server's RPC_Request checks that the sending peer controls that
 * player and that the player has no entry in a tab-separated ledger. It then records the grant,
 * both in memory and in the file, and replies with the hull prefab, launch point, facing and a
 * generated ship name. The client's RPC_Grant spawns and names the hull, and RPC_Deny shows the
 * refusal. RegisterRpc must run before any of this, and Shutdown resets both the client state and
 * the server state so the ledger is read again later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    public static class NjordFirstBoat
    {
        /// <summary>
        /// Routed RPCs are matched by these strings, so client and server must agree on them;
        /// RegisterRpc registers all three together.
        /// </summary>
        public const string RpcRequest = "Njord_FirstBoatRequest";
        public const string RpcGrant = "Njord_FirstBoatGrant";
        public const string RpcDeny = "Njord_FirstBoatDeny";

        /// <summary>
        /// Every package starts with this int. On a mismatch the server denies, while the client
        /// drops the grant or denial without showing anything.
        /// </summary>
        public const int WireVersion = 1;

        /// <summary>
        /// Each line holds the player id, the cleaned name, the cleaned prefab and a UTC timestamp,
        /// separated by tabs. LoadLedger only uses the first and third fields.
        /// </summary>
        public const string LedgerFileName = "njord_grants.tsv";

        private const string PrideSuffix = "'s Pride";
        /// <summary>
        /// The suffix is 7 characters, so this leaves 17 characters for the player's name.
        /// </summary>
        private const int ShipNameMaxLength = 24;

        // What the client asked for last. If the server's grant lands far from the Harbourmaster
        // we spoke to, the client launches at the slipway it asked for instead.
        private static Vector3 _lastRequestedStand = Vector3.zero;
        /// <summary>
        /// A zero vector here means nothing is recorded. RPC_Grant tests for this with sqrMagnitude
        /// and resets all three vectors to zero once a grant is handled.
        /// </summary>
        private static Vector3 _lastRequestedLaunch = Vector3.zero;
        private static Vector3 _lastRequestedFacing = Vector3.zero;

        /// <summary>
        /// Maps a player id to the cleaned prefab name, on the server. LoadLedger fills it once
        /// from the file and each grant adds to it, so later checks do not read the file again.
        /// </summary>
        private static readonly Dictionary<long, string> Granted = new Dictionary<long, string>();
        /// <summary>
        /// True once a load attempt finished without an exception, including when no file exists.
        /// LoadLedger resets it on failure, and Shutdown clears it.
        /// </summary>
        private static bool _loaded = false;
        private static bool _rpcRegistered = false;

        // One ask at a time: a repeated request while one is outstanding is ignored.
        public static bool RequestPending { get; private set; }

        /// <summary>
        /// Both the harbour vendor switch and the first-boat switch must be on. A missing config
        /// entry counts as off.
        /// </summary>
        public static bool Enabled =>
            NjordHarbour.VendorEnabled
            && NjordConfig.Vendor_FirstBoat_Enable != null
            && NjordConfig.Vendor_FirstBoat_Enable.Value;

        /// <summary>
        /// The folder is the one NjordAltetecExport uses; SaveLedger creates it when it is missing.
        /// </summary>
        internal static string LedgerPath => Path.Combine(NjordAltetecExport.Folder, LedgerFileName);

        // ---------------------------------------------------------------- plumbing

        public static void RegisterRpc()
        {
            // Repeated calls do nothing once registration has succeeded. If the routed RPC system
            // does not exist yet, the flag stays false so a later call can register.
            if (_rpcRegistered || ZRoutedRpc.instance == null)
                return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_Request);
                ZRoutedRpc.instance.Register<ZPackage>(RpcGrant, RPC_Grant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcDeny, RPC_Deny);
                // Set only after all three registrations succeed. If any of them throws, the flag
                // stays false.
                _rpcRegistered = true;
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[FirstBoat] Could not register the grant RPCs: " + e.Message);
            }
        }

        /// <summary>
        /// After this, the next server request reads the ledger from disk again, and a client can
        /// send a new request.
        /// </summary>
        public static void Shutdown()
        {
            _rpcRegistered = false;
            _loaded = false;
            RequestPending = false;
            _lastRequestedStand = Vector3.zero;
            _lastRequestedLaunch = Vector3.zero;
            _lastRequestedFacing = Vector3.zero;
            Granted.Clear();
        }

        public static void Request()
        {
            Request(null);
        }

        // Client side: ask the server for a hull. The server holds the ledger and the hull
        // name, so a client can never simply fabricate one.
        //
        // The stand point sent is the trader's own position; with no trader the player's own
        // position is used, so the launch point is always the one nearest the speaker.
        public static void Request(Trader trader)
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZRoutedRpc.instance == null)
                return;
            if (RequestPending)
                return; // one ask at a time
            try
            {
                Vector3 requester = (trader != null ? trader.transform.position : local.transform.position);
                Vector3 launch = NjordHarbourSite.LaunchPointNear(requester);
                // The facing is the unnormalised vector from the speaker to the slipway. For
                // example, a stand at (0,0,0) and a launch at (10,0,5) give a facing of (10,0,5).
                Vector3 facing = launch - requester;
                _lastRequestedStand = requester;
                _lastRequestedLaunch = launch;
                _lastRequestedFacing = facing;
                ZPackage pkg = new ZPackage();
                // This write order must match the reads in RPC_Request: version, id, name, then
                // the three vectors.
                pkg.Write(WireVersion);
                pkg.Write(local.GetPlayerID());
                pkg.Write(local.GetPlayerName() ?? string.Empty);
                pkg.Write(requester);
                pkg.Write(launch);
                pkg.Write(facing);
                // Set before sending, so a second ask during the round trip is ignored. A grant, a
                // denial or the catch below clears it.
                RequestPending = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest, pkg);
            }
            catch (Exception e)
            {
                RequestPending = false;
                NjordDebug.Warn("[FirstBoat] Could not ask for a hull: " + e.Message);
            }
        }

        private static void RPC_Grant(long sender, ZPackage pkg)
        {
            // Only the server grants.
            if (!NjordCapsize.FromServer(sender))
                return;
            // Cleared before any reading, so a malformed or wrong-version grant still lets the
            // client ask again.
            RequestPending = false;
            if (pkg == null)
                return;
            try
            {
                if (pkg.ReadInt() != WireVersion)
                    return;
                string prefab = pkg.ReadString();
                Vector3 launch = pkg.ReadVector3();
                Vector3 facing = pkg.ReadVector3();
                string shipName = pkg.ReadString();
                // The distance check is skipped when no request was recorded, which a zero stand
                // or launch point shows.
                if (_lastRequestedLaunch.sqrMagnitude > 0.01f && _lastRequestedStand.sqrMagnitude > 0.01f)
                {
                    float d = Vector3.Distance(launch, _lastRequestedStand);
                    // For example, if the client stood at (0,0,0) and the server sent a launch at
                    // (100,0,0), the distance is 100, which is over 60. The hull then goes to the
                    // slipway the client computed, with the client's facing.
                    if (d > 60f)
                    {
                        NjordDebug.Info(string.Format(
                            "[FirstBoat] Server grant position {0} was {1:0}m away from the used Harbourmaster; redirecting launch to used slipway {2}.",
                            (object)launch, (object)d, (object)_lastRequestedLaunch));
                        launch = _lastRequestedLaunch;
                        facing = _lastRequestedFacing;
                    }
                }
                // Cleared so that a later grant is not compared against this request.
                _lastRequestedStand = Vector3.zero;
                _lastRequestedLaunch = Vector3.zero;
                _lastRequestedFacing = Vector3.zero;
                Vector3 position = NjordShipyard.ResolveLaunchPoint(launch);
                Ship hull = NjordShipyard.SpawnHull(prefab, position, facing);
                if (hull == null)
                {
                    Tell("The hull could not be launched. Speak to the Harbourmaster again.");
                    return;
                }
                NjordShipName.Set(hull, shipName, false);
                Tell(shipName + " is yours. Fair winds.");
                NjordDebug.Log(string.Format(
                    "[FirstBoat] {0} granted and launched at {1}.", (object)shipName, (object)position));
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[FirstBoat] The grant could not be taken up: " + e.Message);
            }
        }

        private static void RPC_Deny(long sender, ZPackage pkg)
        {
            // Cleared first, as in RPC_Grant, so a denial of any shape frees the client to ask
            // again.
            RequestPending = false;
            if (pkg == null)
                return;
            try
            {
                // The layout is the version followed by the reason text. Any read error is
                // swallowed.
                if (pkg.ReadInt() != WireVersion)
                    return;
                Tell(pkg.ReadString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the text in the centre of the HUD when a HUD exists, and always stores it in
        /// NjordShipwrightMessage.Latest, even if showing it throws. Null or empty text does
        /// neither.
        /// </summary>
        private static void Tell(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
            catch
            {
            }
            NjordShipwrightMessage.Latest = text;
        }

        // Server side: decide who gets a hull, record it, then launch one.
        private static void RPC_Request(long sender, ZPackage pkg)
        {
            // Only the server answers. Any other peer returns here without sending a denial.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
                return;
            try
            {
                if (pkg.ReadInt() != WireVersion)
                {
                    Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again.");
                    return;
                }
                long playerId = pkg.ReadLong();
                string playerName = pkg.ReadString();
                // Optional client-known harbour: when the client sends non-zero coordinates they are
                // used and registered; otherwise the server's own harbour is used.
                Vector3 overrideLaunch = Vector3.zero;
                Vector3 overrideFacing = Vector3.forward;
                bool clientHadHarbour = false;
                string purpose;
                ZPackage reply;
                // The three vectors are optional. A package that ends after the name skips this
                // block, and the server's own harbour is used below.
                if (pkg.Size() > pkg.GetPos())
                {
                    try
                    {
                        Vector3 wireRequester = pkg.ReadVector3();
                        Vector3 wireLaunch = pkg.ReadVector3();
                        Vector3 wireFacing = pkg.ReadVector3();
                        // Both points must lie more than 0.1 units from the origin (a squared
                        // length over 0.01) to count as a client harbour.
                        if (wireRequester.sqrMagnitude > 0.01f && wireLaunch.sqrMagnitude > 0.01f)
                        {
                            overrideLaunch = wireLaunch;
                            overrideFacing = wireFacing;
                            clientHadHarbour = true;
                            // This runs before the Enabled and identity checks, so the site is
                            // registered even when the request is then denied.
                            NjordHarbour.RegisterKnownSite(wireRequester, wireLaunch, "client");
                        }
                    }
                    catch (Exception e)
                    {
                        NjordDebug.Warn("[FirstBoat] Could not read requested harbour coords: " + e.Message);
                    }
                }
                if (!Enabled)
                {
                    Deny(sender, "This harbour gives nothing away.");
                    return;
                }
                // The player named must be the one whose character the sending peer owns.
                if (playerId == 0L || NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender)
                {
                    Deny(sender, "The Harbourmaster does not know who you are.");
                    return;
                }
                // Only the first call reads the file; later calls return at once while _loaded is
                // true.
                LoadLedger();
                // An unreadable ledger would read as nobody having had a hull.
                if (!_loaded)
                {
                    Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again.");
                    return;
                }
                // This is the one-hull-per-player rule: any id already in the map is refused.
                if (Granted.ContainsKey(playerId))
                {
                    Deny(sender, "You have had your hull from me. There is only the one.");
                    return;
                }
                // When the config entry is missing, the hull prefab falls back to "Raft".
                purpose = NjordConfig.Vendor_FirstBoat_Hull != null
                    ? NjordConfig.Vendor_FirstBoat_Hull.Value
                    : "Raft";
                if (!NjordShipyard.IsHull(purpose))
                {
                    NjordDebug.Warn("[FirstBoat] Vendor_FirstBoat_Hull is \"" + purpose +
                                    "\", which is not a hull in this world. Nobody can be given one.");
                    Deny(sender, "The Harbourmaster has nothing on the slipway.");
                    return;
                }
                if (!clientHadHarbour)
                {
                    if (!NjordHarbour.IsPlaced)
                    {
                        Deny(sender, "This harbour has no slipway yet.");
                        return;
                    }
                    overrideLaunch = NjordHarbour.Launch;
                    // The facing is worked out as on the client, from the stand to the launch
                    // point.
                    overrideFacing = overrideLaunch - NjordHarbour.Stand;
                }
                // Recorded in memory before the file append. Because SaveLedger swallows its own
                // errors, the player is still refused in this session even if the write fails.
                Granted[playerId] = NjordAltetecExport.CleanPrefab(purpose);
                SaveLedger(playerId, playerName, purpose);
                reply = new ZPackage();
                reply.Write(WireVersion);
                reply.Write(purpose);
                reply.Write(overrideLaunch);
                reply.Write(overrideFacing);
                // The name comes from the player name the client sent, run through BuildShipName.
                reply.Write(BuildShipName(playerName));
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, reply);
                NjordDebug.Log(string.Format(
                    "[FirstBoat] {0} ({1}) granted a {2} at {3}.",
                    (object)playerName, (object)playerId, (object)purpose, (object)overrideLaunch));
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[FirstBoat] A request could not be answered: " + e.Message);
                // Any failure still sends a denial, so the client's pending flag is cleared.
                Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again.");
            }
        }

        private static void Deny(long peer, string reason)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                // A null reason is sent as empty text, which Tell then ignores.
                pkg.Write(reason ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcDeny, pkg);
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------- naming

        // "<Player>'s Pride", kept within 24 characters. The suffix is never truncated, so a
        // player whose own name is long loses part of theirs rather than the boat its identity.
        public static string BuildShipName(string playerName)
        {
            // An empty or whitespace-only name becomes "Sailor", giving "Sailor's Pride".
            string who = (playerName ?? string.Empty).Trim();
            if (who.Length == 0)
                who = "Sailor";

            // With the current constants this is 24 − 7 = 17.
            int join = ShipNameMaxLength - PrideSuffix.Length;
            // With the current constants join is 17, so this branch is taken only if the length
            // limit is made no longer than the suffix.
            if (join < 1)
                return PrideSuffix.TrimStart('\'');
            if (who.Length > join)
                who = who.Substring(0, join).TrimEnd();
            return who + PrideSuffix;
        }

        // ---------------------------------------------------------------- ledger

        private static void LoadLedger()
        {
            if (_loaded)
                return;
            // Set before reading, so a missing file counts as an empty ledger that has loaded. The
            // catch resets it so the next request tries the read again.
            _loaded = true;
            try
            {
                if (!File.Exists(LedgerPath))
                    return;
                foreach (string raw in File.ReadAllLines(LedgerPath))
                {
                    string[] f = raw.Split('\t');
                    // Lines with fewer than three fields, an id that does not parse, or an id of 0
                    // are skipped. When an id appears twice, the later line wins.
                    if (f.Length < 3)
                        continue;
                    if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) || id == 0L)
                        continue;
                    Granted[id] = f[2];
                }
                NjordDebug.Info(string.Format("[FirstBoat] {0} player(s) have already had their hull.", (object)Granted.Count));
            }
            catch (Exception e)
            {
                _loaded = false;
                NjordDebug.Warn("[FirstBoat] Could not read " + LedgerPath + ": " + e.Message);
            }
        }

        private static void SaveLedger(long playerId, string playerName, string prefab)
        {
            try
            {
                Directory.CreateDirectory(NjordAltetecExport.Folder);
                StringBuilder sb = new StringBuilder();
                sb.Append(playerId.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(Clean(playerName)).Append('\t');
                sb.Append(NjordAltetecExport.CleanPrefab(prefab)).Append('\t');
                // The "o" format gives a round-trip UTC timestamp. This method only ever appends;
                // Revoke is the only place that rewrites the file.
                sb.Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
                File.AppendAllText(LedgerPath, sb.ToString());
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[FirstBoat] Could not write " + LedgerPath + ": " + e.Message);
            }
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "unknown";
            // Tabs and line breaks would split fields or lines in the ledger, so each becomes a
            // space.
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        // Forget one player, so they may ask for a hull again.
        public static bool Revoke(long playerId)
        {
            // Loads the ledger first so the map matches the file. Returns false when this player
            // has no grant in the map.
            LoadLedger();
            if (!Granted.Remove(playerId))
                return false;

            try
            {
                List<string> kept = new List<string>();
                if (File.Exists(LedgerPath))
                {
                    foreach (string raw in File.ReadAllLines(LedgerPath))
                    {
                        string[] f = raw.Split('\t');
                        // Every line whose first field parses to this id is dropped, duplicates
                        // included. Lines that do not parse are kept exactly as they were.
                        if (f.Length > 0 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id == playerId)
                            continue;
                        kept.Add(raw);
                    }
                }
                // The whole file is rewritten from the kept lines; if no file existed, an empty
                // one is created.
                File.WriteAllLines(LedgerPath, kept.ToArray());
                return true;
            }
            catch (Exception e)
            {
                NjordDebug.Warn("[FirstBoat] Could not rewrite " + LedgerPath + ": " + e.Message);
                return false;
            }
        }
    }
}
