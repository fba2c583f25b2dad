/*
 * Grants each player one free boat, once per player ID, through three routed RPCs. A client calls
 * Request, which sends its player ID and name to the server. RPC_Request checks the config
 * switches, checks that the sending peer controls that player, and checks the grant ledger. It
 * then answers the sender with either a Grant or a Deny: a Grant carries the hull prefab, launch
 * point, offset and ship name, and a Deny carries a message. RPC_Grant spawns and names the hull
 * locally, and either answer clears RequestPending. Grants are kept in Granted and appended to a
 * tab-separated ledger file so they survive restarts, and Revoke removes one.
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
        /// Routed RPC names; every peer must register the same three strings for the request and
        /// its answers to reach their handlers.
        /// </summary>
        public const string RpcRequest = "Njord_FirstBoatRequest";
        public const string RpcGrant  = "Njord_FirstBoatGrant";
        public const string RpcDeny   = "Njord_FirstBoatDeny";

        /// <summary>
        /// First value of every payload in both directions; a handler that reads a different number
        /// drops the message, and the server answers it with a Deny.
        /// </summary>
        public const int WireVersion = 1;

        /// <summary>
        /// True from the moment a request is sent until a Grant or Deny arrives, or until the send
        /// throws; while it is true Request does nothing, so a client never has two requests in
        /// flight.
        /// </summary>
        public static bool RequestPending { get; private set; } = false;

        /// <summary>
        /// Player ID to cleaned hull prefab for every player who has had a hull; filled from the
        /// ledger by LoadLedger and added to before each grant is sent. Only the server consults
        /// it.
        /// </summary>
        private static readonly Dictionary<long, string> Granted = new Dictionary<long, string>();
        /// <summary>
        /// Set once the ledger has been read or found absent; reset to false when reading throws,
        /// so the next request retries the read and is denied meanwhile.
        /// </summary>
        private static bool _loaded       = false;
        private static bool _rpcRegistered = false;

        /// <summary>
        /// Both the general vendor switch and the first-boat switch must be on; a missing config
        /// entry counts as off.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return NjordHarbour.VendorEnabled
                    && NjordConfig.Vendor_FirstBoat_Enable != null
                    && NjordConfig.Vendor_FirstBoat_Enable.Value;
            }
        }

        public const string LedgerFileName = "njord_grants.tsv";

        /// <summary>
        /// Shares NjordAltetecExport.Folder with the harbour ledger.
        /// </summary>
        internal static string LedgerPath
        {
            get { return Path.Combine(NjordAltetecExport.Folder, LedgerFileName); }
        }

        public static void RegisterRpc()
        {
            // Registration happens once per session; the flag is set only after all three handlers
            // are registered, and Shutdown clears it so the next session registers again.
            if (_rpcRegistered || ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_Request);
                ZRoutedRpc.instance.Register<ZPackage>(RpcGrant,   RPC_Grant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcDeny,    RPC_Deny);
                _rpcRegistered = true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[FirstBoat] Could not register the grant RPCs: " + ex.Message);
            }
        }

        public static void Shutdown()
        {
            // Clears the in-memory ledger too, so a later session rereads the file before
            // deciding.
            _rpcRegistered = false;
            _loaded        = false;
            RequestPending = false;
            Granted.Clear();
        }

        public static void Request()
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZRoutedRpc.instance == null) return;
            if (RequestPending) return;

            try
            {
                // Payload is version, player ID, then player name (empty when null); RPC_Request
                // reads them in this order.
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(local.GetPlayerID());
                pkg.Write(local.GetPlayerName() ?? string.Empty);

                // Set before sending so a second call in the same frame is refused; the catch
                // clears it again when the send throws.
                RequestPending = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest, new object[] { pkg });
            }
            catch (Exception ex)
            {
                RequestPending = false;
                NjordDebug.Warn("[FirstBoat] Could not ask for a hull: " + ex.Message);
            }
        }

        private static void RPC_Grant(long sender, ZPackage pkg)
        {
            // Only the server grants.
            if (!NjordCapsize.FromServer(sender)) return;
            // Pending is cleared only for a reply from the server; a Grant from any other peer
            // leaves the request pending.
            RequestPending = false;
            if (pkg == null) return;

            try
            {
                // Reads must follow the order RPC_Request writes: version, prefab, launch point,
                // offset, ship name.
                if (pkg.ReadInt() != WireVersion) return;

                string prefab   = pkg.ReadString();
                Vector3 launch  = pkg.ReadVector3();
                Vector3 at      = pkg.ReadVector3();
                string shipName = pkg.ReadString();

                // The server's launch point goes through ResolveLaunchPoint before the hull is
                // spawned; the second vector is the offset from the Harbourmaster's stand to the
                // launch point.
                Vector3 aim = NjordShipyard.ResolveLaunchPoint(launch);
                Ship boat   = NjordShipyard.SpawnHull(prefab, aim, at);
                if (boat == null)
                {
                    Tell("The hull could not be launched. Speak to the Harbourmaster again.");
                    return;
                }

                NjordShipName.Set(boat, shipName, announce: false);
                Tell(shipName + " is yours. Fair winds.");
                NjordDebug.Log("[FirstBoat] " + shipName + " granted and launched.");
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[FirstBoat] The grant could not be taken up: " + ex.Message);
            }
        }

        private static void RPC_Deny(long sender, ZPackage pkg)
        {
            // Any Deny clears the pending flag, even one with an empty or unreadable payload, so
            // the player can ask again.
            RequestPending = false;
            if (pkg == null) return;
            try
            {
                if (pkg.ReadInt() != WireVersion) return;
                Tell(pkg.ReadString());
            }
            catch { }
        }

        private static void Tell(string text)
        {
            // Empty text shows nothing and leaves NjordShipwrightMessage.Latest as it was.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                MessageHud hud = MessageHud.instance;
                if (hud != null)
                    hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
            catch { }
            // Stored outside the try, so the message is kept even when there is no HUD or showing
            // it throws.
            NjordShipwrightMessage.Latest = text;
        }

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            // Only the server answers requests; on clients this handler returns at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (pkg == null) return;

            try
            {
                // A version mismatch is answered with a Deny rather than dropped, so the client's
                // pending flag clears.
                if (pkg.ReadInt() != WireVersion) { Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again."); return; }
                long id     = pkg.ReadLong();
                string name = pkg.ReadString();

                if (!Enabled)                          { Deny(sender, "This harbour gives nothing away."); return; }
                // The player named must be the one whose character the sending peer owns.
                if (id == 0 || NjordAuthorityEngine.ResolveControllerPeer(id) != sender) { Deny(sender, "The Harbourmaster does not know who you are."); return; }

                // Reads the file at most once per session; later calls return at once.
                LoadLedger();
                // An unreadable ledger would read as nobody having had a hull.
                if (!_loaded)                          { Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again."); return; }
                // One hull per player ID for the life of the ledger; Revoke is the only way to let
                // a player ask again.
                if (Granted.ContainsKey(id))           { Deny(sender, "You have had your hull from me. There is only the one."); return; }

                // A missing config entry falls back to the Raft prefab.
                string prefab = NjordConfig.Vendor_FirstBoat_Hull != null
                                ? NjordConfig.Vendor_FirstBoat_Hull.Value
                                : "Raft";
                if (!NjordShipyard.IsHull(prefab))
                {
                    NjordDebug.Warn("[FirstBoat] Vendor_FirstBoat_Hull is \"" + prefab
                        + "\", which is not a hull in this world. Nobody can be given one.");
                    Deny(sender, "The Harbourmaster has nothing on the slipway.");
                    return;
                }
                if (!NjordHarbour.IsPlaced)            { Deny(sender, "This harbour has no slipway yet."); return; }

                Vector3 launch = NjordHarbour.Launch;
                // Offset from the stand to the launch point: stand (10,5,0) and launch (10,2,20)
                // give (0,-3,20).
                Vector3 at     = launch - NjordHarbour.Stand;

                // Recorded in memory before the file is written and before the answer is sent, so
                // a second request in this session is refused even if the ledger write fails.
                Granted[id] = NjordAltetecExport.CleanPrefab(prefab);
                SaveLedger(id, name, prefab);

                ZPackage grant = new ZPackage();
                grant.Write(WireVersion);
                grant.Write(prefab);
                grant.Write(launch);
                grant.Write(at);
                grant.Write(BuildShipName(name));
                // Sent only to the requesting peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, new object[] { grant });

                NjordDebug.Log(string.Format("[FirstBoat] {0} ({1}) granted a {2}.", name, id, prefab));
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[FirstBoat] A request could not be answered: " + ex.Message);
                // Any failure after the payload is read still ends in a Deny, so the client is not
                // left waiting.
                Deny(sender, "The hull could not be launched. Speak to the Harbourmaster again.");
            }
        }

        /// <summary>
        /// Failures are swallowed; a null reason is sent as an empty string, which Tell ignores.
        /// </summary>
        private static void Deny(long peer, string reason)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(reason ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcDeny, new object[] { pkg });
            }
            catch { }
        }

        /// <summary>
        /// Produces a name of at most 24 characters: the trimmed player name, or Sailor when blank,
        /// followed by 's Pride. The suffix takes 8 characters, leaving 16 for the name. A
        /// 20-character name keeps its first 16 with trailing spaces trimmed, and a blank name
        /// gives Sailor's Pride.
        /// </summary>
        public static string BuildShipName(string playerName)
        {
            string who = (playerName ?? string.Empty).Trim();
            if (who.Length == 0) who = "Sailor";

            const int Limit = 24;
            int room = Limit - "'s Pride".Length;
            if (room < 1) return "'s Pride".TrimStart('\'');

            if (who.Length > room) who = who.Substring(0, room).TrimEnd();
            return who + "'s Pride";
        }

        /// <summary>
        /// Ledger lines are tab-separated: player ID, player name, cleaned prefab, UTC timestamp.
        /// </summary>
        private static void LoadLedger()
        {
            if (_loaded) return;
            // Set before reading, so a missing file counts as an empty ledger that has been
            // loaded.
            _loaded = true;

            try
            {
                if (!File.Exists(LedgerPath)) return;
                string[] lines = File.ReadAllLines(LedgerPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    long id;
                    // Lines with fewer than three columns, an unparsable ID or ID 0 are skipped; a
                    // repeated ID keeps the prefab from its last line.
                    if (parts.Length < 3) continue;
                    if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                    if (id == 0) continue;
                    Granted[id] = parts[2];
                }
                NjordDebug.Info(string.Format("[FirstBoat] {0} player(s) have already had their hull.", Granted.Count));
            }
            catch (Exception ex)
            {
                _loaded = false;
                NjordDebug.Warn("[FirstBoat] Could not read " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one line per grant and never rewrites; only Revoke rewrites the file. Failures
        /// are only logged, and the in-memory grant stands.
        /// </summary>
        private static void SaveLedger(long playerId, string playerName, string prefab)
        {
            try
            {
                Directory.CreateDirectory(NjordAltetecExport.Folder);
                StringBuilder sb = new StringBuilder();
                sb.Append(playerId.ToString(CultureInfo.InvariantCulture)).Append('\t');
                // Clean keeps tabs and line breaks in a name from splitting the row.
                sb.Append(Clean(playerName)).Append('\t');
                sb.Append(NjordAltetecExport.CleanPrefab(prefab)).Append('\t');
                sb.Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
                File.AppendAllText(LedgerPath, sb.ToString());
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[FirstBoat] Could not write " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty becomes unknown; tabs, CR and LF become spaces, and the result is trimmed,
        /// so a name of only whitespace ends up empty.
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "unknown";
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        /// <summary>
        /// Lets a player be granted again. Returns false when the ID was never granted, leaving the
        /// file alone, or when the rewrite fails. In the second case the in-memory entry is already
        /// removed, so the grant is lifted for this session.
        /// </summary>
        public static bool Revoke(long playerId)
        {
            LoadLedger();
            if (!Granted.Remove(playerId)) return false;

            try
            {
                List<string> keep = new List<string>();
                if (File.Exists(LedgerPath))
                {
                    string[] lines = File.ReadAllLines(LedgerPath);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string[] parts = lines[i].Split('\t');
                        long id;
                        // Every line whose first column is not this ID is kept unchanged,
                        // including lines that LoadLedger skips.
                        if (parts.Length == 0
                            || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                            || id != playerId)
                            keep.Add(lines[i]);
                    }
                }
                // WriteAllLines replaces the whole file with the kept lines.
                File.WriteAllLines(LedgerPath, keep.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[FirstBoat] Could not rewrite " + LedgerPath + ": " + ex.Message);
                return false;
            }
        }
    }
}
