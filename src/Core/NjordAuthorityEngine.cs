/*
 * Routes helm control of ships between players, with the server holding the only writable record
 * of who steers what. Initialize must run on each peer once per transport instance before any RPC
 * can be received. A client's request travels as a routed RPC to the server. The server checks it,
 * writes the player id and the claiming peer uid into two parallel dictionaries, broadcasts the
 * result to every peer, and may move the hull's ZDO ownership. Receivers update the local control
 * tracker and, if they own the hull, pass it to the helmsman's peer. Every entry point first
 * checks the shared UseLegacyFallback flag.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Thin control-ownership routing layer. Transport only: the server keeps the map of
    /// which player controls which ship and broadcasts every change to all peers.
    ///
    ///   - Client RPCs drive the lifecycle: Njord_RequestControl (helm claim),
    ///     Njord_ReleaseControl (helm release), Njord_RequestAuthorityState (tracker join).
    ///   - The server is the single writer of the map, keyed by the ship's ZDOID.
    ///   - Server_OnPeerLeft is the disconnect hook: every ship controlled by the leaving peer
    ///     is released immediately instead of relying on timeouts.
    ///   - Server_OnHelmClaim / Server_OnHelmRelease are the server-side entry points for the
    ///     helm claim / release themselves, called from the server's own code path.
    /// </summary>
    public static class NjordAuthorityEngine
    {
        // ── Server-side authority state (destroyed on server restart) ──
        //
        // Keyed on the ship's ZDOID so every peer refers to the same world object.

        private static readonly Dictionary<ZDOID, long> ServerAuthorityMap =
            new Dictionary<ZDOID, long>();

        /// <summary>
        /// Runs alongside ServerAuthorityMap and records the session peer uid that made each claim,
        /// because a player id is not a peer uid. Disconnect and release checks use this map. An
        /// entry exists only while a helm is held: releases remove it, but ServerAuthorityMap keeps
        /// a 0 entry.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> ServerControllerPeer =
            new Dictionary<ZDOID, long>();

        // ── Fallback flag ──────────────────────────────────────────────────────────
        // Set when the RPC transport could not be registered. While true, all authority
        // routing is skipped.
        public static bool UseLegacyFallback { get; private set; } = false;

        // ── Per-transport state ────────────────────────────────────────────────────
        private static ZRoutedRpc _registeredOn;

        // Reusable scratch: Server_OnPeerLeft resets and refills this instead of allocating a
        // fresh List on every peer-disconnect event.
        private static readonly List<ZDOID> _departedShips = new List<ZDOID>();

        /// <summary>
        /// Registers the RPC transport layer. Runs on both clients and the server because
        /// ZRoutedRpc.Register(name, method) is required on every peer that must RECEIVE
        /// the routed RPC — the server for client-originated requests, every client for
        /// server-originated updates.
        ///
        /// Guarded by ZRoutedRpc.instance existence and re-run on transport instance
        /// replacement (new session).
        ///
        /// Failure path: if transport registration fails, logs the error and enables
        /// UseLegacyFallback so the game continues without authority routing.
        /// </summary>
        public static void Initialize()
        {
            // Any exception during registration switches on fallback instead of propagating to the
            // caller.
            try
            {
                // _registeredOn is not set on this path, so a later call made once the transport
                // exists registers normally and clears the flag again.
                if (ZRoutedRpc.instance == null)
                {
                    NjordDebug.Error("[Authority] ZRoutedRpc not ready; enabling legacy fallback.");
                    UseLegacyFallback = true;
                    return;
                }

                // This is a reference comparison: a new transport instance means a new session,
                // which needs fresh registrations.
                if (_registeredOn == ZRoutedRpc.instance)
                    return; // Already registered on this transport instance.

                // Fresh transport = fresh session: never leak state from a previous one.
                ServerAuthorityMap.Clear();
                // Both maps are cleared together so every controller entry always has a matching
                // player entry.
                ServerControllerPeer.Clear();
                // Clears a fallback left by an earlier failed attempt on a previous or missing
                // transport.
                UseLegacyFallback = false;

                // Each handler receives the sender's peer uid first, then the typed arguments. The
                // type parameters must match what senders pass to InvokeRoutedRPC, here a ZDOID
                // followed by a long.
                ZRoutedRpc.instance.Register<ZDOID, long>("Njord_RequestControl",     RPC_RequestControl);
                ZRoutedRpc.instance.Register<ZDOID, long>("Njord_ReleaseControl",     RPC_ReleaseControl);
                ZRoutedRpc.instance.Register<ZDOID>(      "Njord_RequestAuthorityState", RPC_RequestAuthorityState);
                ZRoutedRpc.instance.Register<ZDOID, long>("Njord_AuthorityUpdate",    RPC_AuthorityUpdate);
                // The payload is an int count followed by that many ZDOID and long pairs, read in
                // that order by RPC_AuthoritySyncAll.
                ZRoutedRpc.instance.Register<ZPackage>(   "Njord_AuthoritySyncAll",   RPC_AuthoritySyncAll);

                // Set only after every Register call returns, so an exception part-way leaves the
                // next call free to try again.
                _registeredOn = ZRoutedRpc.instance;
                NjordDebug.Log($"[Authority] NjordAuthorityEngine initialized (RPC-only, server-authoritative, isServer={IsServer()}).");
            }
            catch (System.Exception e)
            {
                NjordDebug.Error($"[Authority] Initialization failed; enabling legacy fallback. Exception: {e}");
                UseLegacyFallback = true;
            }
        }

        // ── SERVER-SIDE notifications ─────────────────────────────────────────────
        //
        // These mutate the server's authority map + broadcast.

        /// <summary>Called server-side when a helm is claimed for a ship.</summary>
        public static void Server_OnHelmClaim(Ship ship, long playerID)
        {
            // Fallback or a missing ship makes every server entry point a silent no-op.
            if (UseLegacyFallback || ship == null) return;
            if (!IsServer()) return; // client must use Client_RequestControl

            if (TryGetShipZdoID(ship, out ZDOID shipID))
            {
                // This overwrites any existing holder without the live-peer check that
                // RPC_RequestControl applies. The controller peer becomes the server's own session
                // id, so a client disconnect never releases this claim.
                ServerAuthorityMap[shipID]  = playerID;
                ServerControllerPeer[shipID] = ZDOMan.GetSessionID();
                BroadcastAuthorityUpdate(shipID, playerID);

                // Take the hull's ZDO ownership for this machine unless a live client
                // peer is already simulating it.
                AssignHullIfUnclaimed(shipID, ZDOMan.GetSessionID());
            }
        }

        /// <summary>Called server-side when a helm is released.</summary>
        public static void Server_OnHelmRelease(Ship ship)
        {
            // Same guards as the claim path, so calling this on a client does nothing.
            if (UseLegacyFallback || ship == null) return;
            if (!IsServer()) return;

            // Release the authority map entry only; ZDO ownership is left untouched.
            if (TryGetShipZdoID(ship, out ZDOID shipID))
            {
                // A 0 entry is kept rather than removed. RPC_RequestAuthorityState answers 0
                // either way, but RPC_ReleaseControl treats a 0 entry as a holder, so later client
                // releases for this ship are refused.
                ServerAuthorityMap[shipID] = 0L;
                ServerControllerPeer.Remove(shipID);
                BroadcastAuthorityUpdate(shipID, 0L);
            }
        }

        /// <summary>
        /// Disconnect hook: a peer left the session. Release every ship that peer
        /// controlled so helm ownership never outlives the player.
        ///
        /// Keyed by controller PEER uid, not player id.
        /// </summary>
        public static void Server_OnPeerLeft(long peerUid)
        {
            // Peer uid 0 is treated as no peer and ignored.
            if (UseLegacyFallback || !IsServer() || peerUid == 0L)
                return;

            // Ships are collected first because removing from ServerControllerPeer while
            // enumerating it would throw InvalidOperationException.
            _departedShips.Clear();
            foreach (var pair in ServerControllerPeer)
            {
                if (pair.Value == peerUid)
                    _departedShips.Add(pair.Key);
            }

            // Example: peer 42 held ships A and B. Both are set to 0, both controller entries are
            // removed, and two updates are broadcast.
            foreach (ZDOID shipID in _departedShips)
            {
                ServerAuthorityMap[shipID] = 0L;
                ServerControllerPeer.Remove(shipID);
                BroadcastAuthorityUpdate(shipID, 0L);

                NjordDebug.Auth($"[Authority] Peer {peerUid} left; helm of ship {shipID} released.");
            }

            // Cleared again so the static scratch list holds no ship ids between disconnects.
            _departedShips.Clear();
        }

        // ── CLIENT-SIDE RPC senders ───────────────────────────────────────────────
        //
        // Clients cannot call the above methods — the requests ride `ZRoutedRpc.InvokeRoutedRPC` to
        // stay server-authoritative.

        /// <summary>
        /// Asks the server, through the ZRoutedRpc transport, to grant the local player
        /// control of the ship.
        /// </summary>
        public static void Client_RequestControl(Ship ship)
        {
            if (UseLegacyFallback || ship == null) return;
            // On the server, claims go through Server_OnHelmClaim, so this sender only acts on
            // clients.
            if (IsServer()) return; // server calls Server_OnHelmClaim directly

            if (!TryGetShipZdoID(ship, out ZDOID shipID)) return;
            // With no local character the id is 0 and nothing is sent; the server would reject a 0
            // id anyway.
            long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (playerID == 0L) return;

            NjordDebug.Auth($"[Authority] Client_RequestControl: sending for player={playerID} shipZDO={shipID}");
            // Uses the overload without a target peer, unlike BroadcastAuthorityUpdate, which
            // passes 0L explicitly.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("Njord_RequestControl", shipID, playerID);
        }

        /// <summary>
        /// Routes the helm-release request through the ZRoutedRpc transport.
        /// </summary>
        public static void Client_ReleaseControl(Ship ship)
        {
            if (UseLegacyFallback || ship == null) return;
            if (IsServer()) return;

            if (!TryGetShipZdoID(ship, out ZDOID shipID)) return;
            // The server accepts the release only if this id matches the player it has on record
            // and the request comes from the peer that claimed.
            long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (playerID == 0L) return;

            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("Njord_ReleaseControl", shipID, playerID);
        }

        /// <summary>
        /// Asks the server for a ship's current authority state. The server replies via
        /// Njord_AuthorityUpdate with the current controller (0 when none).
        /// </summary>
        public static void Client_RequestAuthorityState(Ship ship)
        {
            if (UseLegacyFallback || ship == null) return;
            // A server has no one to ask, because its own map is the answer.
            if (IsServer()) return; // server's map is already authoritative locally

            if (!TryGetShipZdoID(ship, out ZDOID shipID)) return;

            // The reply comes back through RPC_AuthorityUpdate on this client.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("Njord_RequestAuthorityState", shipID);
        }

        /// <summary>
        /// Releases the helm: notifies the authority layer (server or client path) and
        /// clears the local tracker state.
        /// </summary>
        public static void ReleaseHelm(Ship ship, long playerID)
        {
            // The local tracker is cleared even in fallback mode or without a network; only the
            // transport step is skipped.
            if (ship == null) return;

            // Deliver the release over the transport.
            if (!UseLegacyFallback && ZNet.instance != null)
            {
                // Server and client paths each repeat their own guards, so this branch only
                // chooses between them.
                if (ZNet.instance.IsServer())
                    Server_OnHelmRelease(ship);
                else
                    Client_ReleaseControl(ship);
            }

            // Clear control state on this machine's tracker.
            Njord_ShipControlTracker.ClearControl(ship);

            // The extra log line is written only when the debug config entry is enabled.
            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[Authority] Helm of {ship.name} released by player {playerID}.");
        }

        /// <summary>
        /// Ownership hand-off: while this machine owns the ship's ZDO, push the ZDO
        /// owner to the peer that owns the controlling player's character.
        ///
        /// The controller's own machine never hands off. Guarded by IsOwner, so on
        /// machines that don't own the ZDO this is a no-op.
        /// </summary>
        public static bool HandOffHullIfOwner(Ship ship, long controllerID)
        {
            // Controller 0 means the helm was released; releases never move ZDO ownership.
            if (ship == null || controllerID == 0L) return false;

            if (Player.m_localPlayer != null && controllerID == Player.m_localPlayer.GetPlayerID())
                return false;

            ZNetView view = ship.GetComponent<ZNetView>();
            // Only the machine currently owning the ZDO may reassign it.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;

            long targetPeer = ResolveControllerPeer(controllerID);
            // Example: helmsman 7's character is owned by peer 42 and this machine is 10, so
            // ownership passes to 42. An unresolved player, or a player whose peer is this
            // machine, leaves ownership unchanged.
            if (targetPeer == 0L || targetPeer == ZDOMan.GetSessionID()) return false;

            // True is returned only on this path, where the owner actually changed.
            view.GetZDO().SetOwner(targetPeer);
            NjordDebug.Auth($"[Authority] {ship.name}: handed ZDO ownership to peer {targetPeer} for helmsman {controllerID} (t={Time.fixedTime:0.00}).");
            return true;
        }

        /// <summary>
        /// Claims the ship's ZDO for this machine when nobody owns it. No-op when this
        /// machine already owns it or another peer does.
        /// </summary>
        public static bool ClaimHullIfUnowned(Ship ship)
        {
            if (ship == null) return false;

            ZNetView view = ship.GetComponent<ZNetView>();
            // Returns false when the view is invalid or this machine already owns the ZDO.
            if (view == null || !view.IsValid() || view.IsOwner()) return false;

            ZDO zdo = view.GetZDO();
            // HasOwner being true means some peer already simulates the hull, so it is left alone.
            if (zdo == null || zdo.HasOwner()) return false;

            zdo.SetOwner(ZDOMan.GetSessionID());
            NjordDebug.Auth($"[Authority] {ship.name}: hull was unowned; claimed ZDO ownership (t={Time.fixedTime:0.00}).");
            return true;
        }

        // ── Helpers ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Resolves the peer that owns the given player's character. Returns 0 when no
        /// such player is found.
        /// </summary>
        internal static long ResolveControllerPeer(long playerID)
        {
            // A linear scan over the characters loaded on this machine.
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return 0L;

            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // The owner of the character's ZDO is the peer uid that plays that character; this
                // is how a player id maps to a peer.
                if (p != null && p.GetPlayerID() == playerID)
                    return p.GetOwner();
            }

            // Also returned when the character is not loaded here, for example out of range.
            return 0L;
        }

        /// <summary>
        /// Assigns the hull's ZDO owner to the given peer. No-op when the peer already
        /// owns the ZDO, or when the current owner is a live session peer other than this
        /// machine (their simulation must not be disrupted).
        /// </summary>
        private static void AssignHullIfUnclaimed(ZDOID shipID, long peerUid)
        {
            // Peer 0 would mean no owner, so nothing is assigned.
            if (peerUid == 0L) return;

            // The null-conditional yields null when ZDOMan has no instance, and the null check
            // below covers that case too.
            ZDO shipZdo = ZDOMan.instance?.GetZDO(shipID);
            if (shipZdo == null) return;

            long ownerPeer = shipZdo.GetOwner();
            if (ownerPeer == peerUid) return;

            // True only when the owner is someone other than nobody and other than this machine,
            // and is still connected. Example: owner 55 has disconnected, GetPeer returns null,
            // and the hull is reassigned.
            bool ownerIsLiveClient =
                ownerPeer != 0L
                && ownerPeer != ZDOMan.GetSessionID()
                && ZNet.instance != null
                && ZNet.instance.GetPeer(ownerPeer) != null;

            if (ownerIsLiveClient)
            {
                NjordDebug.Auth($"[Authority] Ship {shipID} is simulated by live peer {ownerPeer}; leaving the hand-off to it.");
                return;
            }

            // Reached when the hull has no owner, is owned by this machine, or belongs to a
            // departed peer.
            shipZdo.SetOwner(peerUid);
            NjordDebug.Auth($"[Authority] ZDO ownership → peer {peerUid} for ship {shipID} (previous owner {ownerPeer} was not a live client).");
        }

        // ── Server-side RPC handlers ───────────────────────────────────────────────
        //
        // IsServer() guards: these handlers rewrite the authoritative server map, so a
        // delivery on a client must not mutate it.
        
        /// <summary>
        /// Received by the server when a client requests control of a ship.
        /// </summary>
        private static void RPC_RequestControl(long sender, ZDOID shipID, long playerID)
        {
            NjordDebug.Auth($"[Authority] RPC_RequestControl received: sender={sender} shipZDO={shipID} playerID={playerID} isServer={IsServer()} legacyFallback={UseLegacyFallback}");
            // Clients also register this handler, so a delivery there must not touch the server
            // map.
            if (UseLegacyFallback || !IsServer()) return;
            // A 0 id is rejected first. The next check requires the sender to own the named
            // player's character, so a peer cannot claim for someone else. The holder check after
            // it lets a claim take over only when the holder is the same player, the same peer, or
            // a peer that is neither this machine nor connected.
            if (playerID == 0L) return;

            // The requesting peer must own the character of the player it names.
            if (ResolveControllerPeer(playerID) != sender) return;

            // A ship steered by another player on a live peer stays with that player.
            if (ServerAuthorityMap.TryGetValue(shipID, out long current)
                && current != 0L
                && current != playerID
                && ServerControllerPeer.TryGetValue(shipID, out long holder)
                && holder != sender
                && (holder == ZDOMan.GetSessionID()
                    || (ZNet.instance != null && ZNet.instance.GetPeer(holder) != null)))
                return;

            // Store the authority using the client's ZDO ID.
            ServerAuthorityMap[shipID] = playerID;
            // Example: player 7 on peer 42 asks for ship S, held by player 9 on peer 55. Peer 55
            // has left, so S becomes 7 and 42.
            ServerControllerPeer[shipID] = sender;

            // Broadcast to ALL clients — including the requester so it receives the
            // confirmation.
            BroadcastAuthorityUpdate(shipID, playerID);

            // Hand the hull to the requesting peer unless a live client already simulates it.
            AssignHullIfUnclaimed(shipID, sender);
        }

        /// <summary>
        /// Received by the server when a client releases control.
        /// </summary>
        private static void RPC_ReleaseControl(long sender, ZDOID shipID, long playerID)
        {
            // No ownership check on the character is needed here; the stored player and peer must
            // match instead.
            if (UseLegacyFallback || !IsServer()) return;

            // Only the player that currently holds the helm, from its own peer, may release it.
            if (ServerAuthorityMap.TryGetValue(shipID, out long current) && current != playerID)
                return;
            // With no entries at all, both checks pass and the release goes ahead and broadcasts
            // 0.
            if (ServerControllerPeer.TryGetValue(shipID, out long holder) && holder != sender)
                return;

            // Clear the authority for this ship.
            ServerAuthorityMap[shipID] = 0L;
            // Removing the peer entry keeps Server_OnPeerLeft from releasing this ship again
            // later.
            ServerControllerPeer.Remove(shipID);

            // ZDO ownership is left untouched on release.
            BroadcastAuthorityUpdate(shipID, 0L);
        }

        /// <summary>
        /// Received by the server when a client wants the ship's current authority
        /// state. Replies point-to-point to the requester only.
        /// </summary>
        private static void RPC_RequestAuthorityState(long sender, ZDOID shipID)
        {
            if (UseLegacyFallback || !IsServer()) return;

            long controllerID = 0L;
            // TryGetValue writes 0 into controllerID when the ship is absent, so unknown ships are
            // reported as having no controller.
            ServerAuthorityMap.TryGetValue(shipID, out controllerID);

            if (ZRoutedRpc.instance == null) return;
            NjordDebug.Auth($"[Authority] RPC_RequestAuthorityState from peer {sender} for ship {shipID}: controller={controllerID}");
            // The update is sent only to the requesting peer, not broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Njord_AuthorityUpdate", shipID, controllerID);
        }

        // ── Client-side RPC handlers ───────────────────────────────────────────────

        /// <summary>
        /// Received when the server broadcasts an authority update.
        /// Called on ALL machines (broadcast RPC); only the server's word is acted on.
        /// </summary>
        private static void RPC_AuthorityUpdate(long sender, ZDOID shipID, long controllerID)
        {
            NjordDebug.Auth($"[Authority] RPC_AuthorityUpdate received: sender={sender} shipZDO={shipID} controllerID={controllerID} legacyFallback={UseLegacyFallback}");
            // Updates are applied only when NjordCapsize.FromServer accepts the sender, so peers
            // cannot inject ownership changes.
            if (UseLegacyFallback || !NjordCapsize.FromServer(sender)) return;

            // Resolve the live Ship on this machine through the ZDOID and the
            // ZNetScene instance map.
            ZDO shipZdo = ZDOMan.instance.GetZDO(shipID);
            // ZDOMan.instance is used without a null check here.
            if (shipZdo == null)
            {
                NjordDebug.Auth($"[Authority] RPC_AuthorityUpdate: no ZDO found for {shipID} - cannot resolve ship.");
                return;
            }

            // A ship that exists as data but is not instantiated on this machine gets no tracker
            // update from this message.
            ZNetView shipView = ZNetScene.instance.FindInstance(shipZdo);
            if (shipView == null)
            {
                NjordDebug.Auth($"[Authority] RPC_AuthorityUpdate: ZDO {shipID} has no live instance on this machine - nothing to apply.");
                return;
            }
            Ship ship = shipView.GetComponent<Ship>();
            // The instance must carry a Ship component; other networked objects sharing the id are
            // ignored.
            if (ship == null) return;

            // Update the local tracker.
            if (controllerID != 0L)
                Njord_ShipControlTracker.SetControl(ship, controllerID);
            else
                Njord_ShipControlTracker.ClearControl(ship);

            // The hand-off that follows runs only on the machine that owns the hull's ZDO.
            NjordDebug.Auth($"[Authority] RPC_AuthorityUpdate applied: {ship.name} controller now {controllerID}");

            // If this machine owns the hull, hand it to the controller's peer.
            HandOffHullIfOwner(ship, controllerID);
        }

        /// <summary>
        /// Receives the full authority map and reports to the tracker whether the local
        /// player is listed as a controller.
        /// </summary>
        private static void RPC_AuthoritySyncAll(long sender, ZPackage pkg)
        {
            // Same server-only sender filter as RPC_AuthorityUpdate.
            if (UseLegacyFallback || !NjordCapsize.FromServer(sender)) return;

            // The ZDOID and long in each pair must be read in order to keep the package position
            // aligned.
            int count = pkg.ReadInt();
            long localID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Ends as either the local player's id or 0, since only matching ids are ever stored.
            long controllingID = 0L;

            for (int i = 0; i < count; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                long pid = pkg.ReadLong();

                // A local id of 0 (no character) never matches, so the tracker receives 0.
                if (localID != 0L && pid == localID)
                    controllingID = pid;
            }

            // Report the local player's id if listed as a controller, otherwise 0.
            Njord_ShipControlTracker.UpdateController(controllingID, 0f);
        }

        // ── Utility ───────────────────────────────────────────────────────────────

        private static bool IsServer()
        {
            // False before the network exists, so every server path stays off until then.
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Resolves the ship's ZDOID from its ZNetView. Returns false when the ship has
        /// no valid view or ZDO.
        /// </summary>
        private static bool TryGetShipZdoID(Ship ship, out ZDOID id)
        {
            // The out value is ZDOID.None on every false return.
            id = ZDOID.None;
            if (ship == null) return false;

            ZNetView sv = ship.GetComponent<ZNetView>();
            if (sv == null || !sv.IsValid()) return false;

            ZDO zdo = sv.GetZDO();
            if (zdo == null) return false;

            // m_uid is the id that all peers share for this world object.
            id = zdo.m_uid;
            return true;
        }

        /// <summary>Broadcast an authority change to all connected peers.</summary>
        private static void BroadcastAuthorityUpdate(ZDOID shipID, long controllerID)
        {
            if (ZRoutedRpc.instance == null) return;
            // Target 0L sends the update to all peers.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Njord_AuthorityUpdate", shipID, controllerID);
        }
    }
}
