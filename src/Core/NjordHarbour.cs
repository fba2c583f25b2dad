/*
 * Keeps track of where the shipyard's Harbourmaster vendor stands, and decides which machine in a
 * networked session may build her. InitWhenReady waits for the network singletons, registers this
 * class's RPCs and those of its sibling classes, starts the siting watcher on machines that can
 * measure ground, and has the server load the ledger file. A builder asks for a claim
 * (RequestClaim, then RPC_Claim and ServerDecide on the server, then RPC_Grant back). It then
 * spawns her with SiteHere and reports the site, which RecordSite merges into the in-memory list
 * and writes to the tab-separated ledger. NjordHarbourPrefab clones a source trader into a hidden,
 * marked prefab so Spawn can find it by hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    public static class NjordHarbour
    {
        /// <summary>
        /// The file sits in NjordAltetecExport.Folder, as LedgerPath combines them. LoadLedger and
        /// SaveLedger both read and write it as plain tab-separated lines.
        /// </summary>
        public const string LedgerFileName = "njord_harbour.tsv";
        /// <summary>
        /// Watchdog checks in 2-second steps, so a freshly spawned Harbourmaster is checked at most
        /// 15 times before the coroutine ends.
        /// </summary>
        private const float WatchdogSeconds = 30f;
        /// <summary>
        /// Metres she may sit below the measured floor before Watchdog lifts her. A 0.2 m drop is
        /// left alone; a 0.5 m drop is corrected.
        /// </summary>
        private const float SunkTolerance = 0.35f;

        // A machine that is neither the server nor running the spawn gave a site, and
        // was told to wait in case a grant is coming. Hearing nothing means no grant is.
        public static bool ClaimAnswered { get; private set; }
        /// <summary>
        /// ClaimGranted, ClaimStand and ClaimReason only mean something once ClaimAnswered is true.
        /// RequestClaim clears all four and RPC_Grant fills them in. ClaimStand is zero when the
        /// server had no recorded site.
        /// </summary>
        public static bool ClaimGranted { get; private set; }
        public static Vector3 ClaimStand { get; private set; }
        public static string ClaimReason { get; private set; } = "";
        /// <summary>
        /// Stops InitWhenReady from running twice. It is cleared again if the network never comes
        /// up, and by Shutdown.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// _placed, _stand, _launch, _placedBy and _placedAtUtc describe the single primary site.
        /// RecordSite and LoadLedger set _placed to true; Forget, Shutdown and RPC_Unsite clear it.
        /// </summary>
        private static bool _placed;
        private static Vector3 _stand;
        private static Vector3 _launch;
        private static DateTime _placedAtUtc;
        private static string _placedBy = "auto";
        // A saved world can hold more than one Harbourmaster, and each is a place a boat
        // can be launched from. The single _stand fields above remain the primary site
        // for everything that needs one site, so they never change meaning; this list
        // is what look-up of "which harbour is nearest" works from.
        private static readonly List<HarbourRecord> _harbours = new List<HarbourRecord>();

        /// <summary>
        /// One recorded site: Stand is where she stands and Launch is the water point she faces.
        /// Fields are mutable so RecordSite can update a record in place instead of adding a
        /// duplicate.
        /// </summary>
        public class HarbourRecord
        {
            public Vector3 Stand;
            public Vector3 Launch;
            public string PlacedBy = "auto";
            public DateTime PlacedAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The list itself cannot be changed through this view, but the HarbourRecord objects it
        /// hands out are the live ones.
        /// </summary>
        public static IReadOnlyList<HarbourRecord> AllHarbours => _harbours;

        /// <summary>
        /// True when the list has entries or the primary flag is set. RecordSite and LoadLedger
        /// normally set both together.
        /// </summary>
        public static bool IsPlaced => _harbours.Count > 0 || _placed;

        // The nearest recorded harbour, falling back to the single primary site.
        public static HarbourRecord FindNearestHarbour(Vector3 position)
        {
            // With an empty list, the primary site is copied into a new record, so changes to the
            // returned object do not reach the primary fields. With neither a list nor a primary,
            // null is returned.
            if (_harbours.Count == 0)
                return _placed ? new HarbourRecord { Stand = _stand, Launch = _launch, PlacedBy = _placedBy, PlacedAtUtc = _placedAtUtc } : null;
            HarbourRecord best = null;
            float bestDistance = float.MaxValue;
            // A linear scan keeps the first record with a strictly smaller distance, so of two
            // equally near harbours the earlier-recorded one wins. With stands 10 m and 40 m away,
            // the 10 m record is returned.
            for (int i = 0; i < _harbours.Count; i++)
            {
                float d = Vector3.Distance(_harbours[i].Stand, position);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = _harbours[i];
                }
            }
            return best;
        }

        // Lets the sweep teach the harbour a site it did not record itself.
        public static void RegisterKnownSite(Vector3 stand, Vector3 launch, string by)
        {
            // Goes through RecordSite, so the taught site also becomes the primary, is merged with
            // any record within 10 m, and is saved to the ledger.
            RecordSite(stand, launch, by);
        }

        /// <summary>
        /// Reads false while the config entry has not been bound yet, rather than throwing.
        /// </summary>
        public static bool VendorEnabled => NjordConfig.Vendor_Enable != null && NjordConfig.Vendor_Enable.Value;
        /// <summary>
        /// When any harbour is recorded, the first list entry wins over the primary fields.
        /// ForgetNear and LoadLedger copy list entry 0 back into the primary fields.
        /// </summary>
        public static Vector3 Stand => _harbours.Count > 0 ? _harbours[0].Stand : _stand;
        public static Vector3 Launch => _harbours.Count > 0 ? _harbours[0].Launch : _launch;

        internal static string LedgerPath => Path.Combine(NjordAltetecExport.Folder, LedgerFileName);

        /// <summary>
        /// Startup sequence for one session. It waits for the network, registers RPCs on every
        /// machine, starts siting where ground can be measured, and on the server only loads the
        /// ledger. Later calls return at once until Shutdown clears _initialized.
        /// </summary>
        public static System.Collections.IEnumerator InitWhenReady()
        {
            if (_initialized) yield break;
            _initialized = true;

            // Polls once per frame for up to 60 seconds of accumulated frame time. ZoneSystem is
            // waited on, but only ZNet and ZRoutedRpc are required afterwards.
            float waited = 0f;
            while ((ZNet.instance == null || ZRoutedRpc.instance == null ||
                    ZoneSystem.instance == null) && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                NjordDebug.Warn("[Harbour] The network layer never came up; the shipyard is shut for this session.");
                // Clearing the flag lets a later call try the whole startup again instead of
                // staying shut for good.
                _initialized = false;
                yield break;
            }

            // Forget the role verdict of a previous session before the RPCs come up.
            NjordRole.Forget();
            // Registration runs on server and clients alike, because each routed RPC needs a
            // handler on whichever machine it arrives at.
            NjordFirstBoat.RegisterRpc();
            NjordCapsize.RegisterRpc();
            NjordTames.RegisterRpc();
            RegisterRpc();

            // A machine with the spawn loaded can measure the ground, so it may site
            // the Harbourmaster.
            if (NjordRole.CanMeasureGround)
                Plugin.Instance.StartCoroutine(NjordHarbourSiter.WatchForSpawn());

            // Clients stop here and never read the ledger. Their knowledge of sites comes only
            // from RegisterKnownSite or grant replies.
            if (!ZNet.instance.IsServer())
                yield break;

            // The server keeps the ledger of recorded sites.
            LoadLedger();

            // The ledger is already loaded when this check runs, so recorded sites stay known even
            // with the vendor switched off.
            if (!VendorEnabled)
            {
                NjordDebug.Info("[Harbour] Vendor_Enable is off; the Harbourmaster stays ashore.");
                yield break;
            }

            NjordDebug.Log("[Harbour] Njord waits for a machine with the spawn loaded to site the Harbourmaster; a headless server has no ground to measure.");
        }

        /// <summary>
        /// Returns the static session state to its starting values, so the next world begins
        /// without old sites, claims or RPC flags. The ledger file on disk is left as it is.
        /// </summary>
        public static void Shutdown()
        {
            _initialized = false;
            _placed = false;
            _placedBy = "auto";
            _stand = Vector3.zero;
            _launch = Vector3.zero;
            _harbours.Clear();
            _sweepIndex = 0;
            _rpcRegistered = false;
            _claimHolder = 0L;
            ClaimAnswered = false;
            ClaimGranted = false;
            NjordShipyardCosts.Reset();
        }

        // Is the ground at a point finished being written? A heightmap still queued for
        // a rebuild is still being changed, so its answer is not final, and with no
        // heightmap there is no ground to read yet.
        internal static bool GroundIsSettled(Vector3 point)
        {
            try
            {
                // Any exception, for example from the heightmap lookup before the world exists,
                // falls through to the catch below and counts as settled.
                Heightmap map = Heightmap.FindHeightmap(point);

                if (map == null) return false;
                // A pending rebuild means the terrain is still being modified, so its height may
                // still change.
                return !map.HaveQueuedRebuild();
            }
            catch
            {
                // Cannot look, so do not hold anything open for it.
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Siting her
        //
        // Only one machine may build her at a time. A machine that wants to raises a
        // claim with the server, which grants it to one claimant and refuses the rest
        // while the grant lasts. The machine that built her reports the site back, and
        // the server records it.
        // ------------------------------------------------------------------
        private const string RpcClaim = "Njord_HarbourClaim";
        /// <summary>
        /// RPC names must be identical on every machine. ClaimWire is the leading int written first
        /// in claim, grant and sited packages; receivers read it and discard it.
        /// </summary>
        private const string RpcGrant = "Njord_HarbourGrant";
        private const string RpcSited = "Njord_HarbourSited";
        private const string RpcUnsite = "Njord_HarbourUnsite";
        private const int ClaimWire = 1;
        /// <summary>
        /// Seconds a grant blocks other claimants. After that, another sender can take the claim
        /// even if the holder never reported a site.
        /// </summary>
        private const float ClaimTimeout = 30f;

        private static bool _rpcRegistered;
        /// <summary>
        /// Zero means no grant is held. RecordSite's callers reset it to zero after a site is
        /// recorded, releasing the claim early.
        /// </summary>
        private static long _claimHolder; // the machine whose grant is current
        /// <summary>
        /// Time.realtimeSinceStartup at the moment the current grant was given; ServerDecide
        /// measures ClaimTimeout from it.
        /// </summary>
        private static float _claimAt;

        /// <summary>
        /// Guarded by _rpcRegistered, so repeated calls are harmless. If registration throws
        /// partway, the flag stays false and a later call tries again.
        /// </summary>
        public static void RegisterRpc()
        {
            if (_rpcRegistered || ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcClaim, RPC_Claim);
                ZRoutedRpc.instance.Register<ZPackage>(RpcGrant, RPC_Grant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSited, RPC_Sited);
                ZRoutedRpc.instance.Register<ZPackage>(RpcUnsite, RPC_Unsite);
                _rpcRegistered = true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not register the harbour RPCs: " + ex.Message);
            }
        }

        // Asks the server whether this machine may site her. The answer comes back
        // asynchronously, so this only raises the request.
        public static void RequestClaim()
        {
            // Cleared before sending, so a caller polling ClaimAnswered cannot mistake an earlier
            // answer for this one.
            ClaimAnswered = false;
            ClaimGranted = false;
            ClaimStand = Vector3.zero;
            ClaimReason = "";
            try
            {
                var pkg = new ZPackage();
                pkg.Write(ClaimWire);
                // RPC_Claim does nothing on a machine that is not the server, so only the server's
                // handler answers.
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcClaim, pkg);
            }
            catch (Exception ex)
            {
                // A failed send counts as an answer with no grant, so a waiting caller stops
                // waiting and sees the exception text as the reason.
                ClaimAnswered = true;
                ClaimReason = ex.Message;
                NjordDebug.Warn("[Harbour] Could not ask to site the Harbourmaster: " + ex.Message);
            }
        }

        // A machine that holds the spawn can still be the server. It grants its own
        // claim directly instead of routing one to itself.
        public static bool TakeClaimLocally(out Vector3 recordedStand, out string why)
        {
            // Mirrors what RPC_Claim sends back: the recorded primary stand if there is one,
            // otherwise zero.
            recordedStand = _placed ? _stand : Vector3.zero;
            // Uses this machine's own session id as the sender. A local grant therefore blocks
            // other claimants for ClaimTimeout, exactly like a routed one.
            return ServerDecide(ZDOMan.GetSessionID(), out why);
        }

        private static void RPC_Claim(long sender, ZPackage pkg)
        {
            // Only the server decides. A claim that reaches any other machine is dropped without a
            // reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
                return;

            bool granted = ServerDecide(sender, out var why);

            try
            {
                var reply = new ZPackage();
                reply.Write(ClaimWire);
                reply.Write(granted);
                // Sends the recorded primary stand so a granted claimant can build there; zero
                // tells it to choose a site itself.
                reply.Write(_placed ? _stand : Vector3.zero);
                // Field order here must match the reads in RPC_Grant: wire int, grant flag, stand,
                // reason.
                reply.Write(why ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, reply);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not answer a siting request: " + ex.Message);
            }
            NjordDebug.Info($"[Harbour] Siting request from {sender}: {(granted ? "GRANTED" : "denied")} ({why}).");
        }

        /// <summary>
        /// Checks run in a fixed order: vendor enabled, none already in the world, a site or
        /// auto-placement allowed, no live grant held by someone else. Example: A is granted at
        /// t=100. B asks at t=110 and is refused (10 &lt; 30 s). B asks at t=131 and is granted,
        /// becoming holder. A asking again before expiry is granted and refreshes _claimAt.
        /// </summary>
        private static bool ServerDecide(long sender, out string why)
        {
            if (!VendorEnabled) { why = "the vendor is disabled"; return false; }
            // World existence is the check that applies here, not "have we a site". With
            // Vendor_AutoPlace off nothing is ever recorded, and declining every request
            // would leave no machine able to build at all.
            if (HarbourmasterExistsInWorld()) { why = "she is already in this world"; return false; }
            // With no recorded site, building is allowed only when Vendor_AutoPlace is on. A
            // recorded site is always eligible here.
            if (!_placed && !(NjordConfig.Vendor_AutoPlace != null && NjordConfig.Vendor_AutoPlace.Value))
            {
                why = "Vendor_AutoPlace is off and no site is recorded";
                return false;
            }
            float now = Time.realtimeSinceStartup;
            if (_claimHolder != 0 && _claimHolder != sender && (now - _claimAt) < ClaimTimeout)
            {
                why = "another machine is siting her";
                return false;
            }
            // The grant moves to this sender and its clock restarts from now.
            _claimHolder = sender;
            _claimAt = now;
            why = _placed ? "granted, at the recorded site" : "granted, choose a site";
            return true;
        }

        /// <summary>
        /// Runs on the claimant. ClaimAnswered is set before anything is read, so even a null or
        /// malformed package ends the caller's wait; a malformed one reads as not granted.
        /// </summary>
        private static void RPC_Grant(long sender, ZPackage pkg)
        {
            ClaimAnswered = true;
            try
            {
                if (pkg == null) return;
                // Discards the ClaimWire value that RPC_Claim wrote first.
                pkg.ReadInt();
                ClaimGranted = pkg.ReadBool();
                ClaimStand = pkg.ReadVector3();
                ClaimReason = pkg.ReadString();
            }
            catch (Exception ex)
            {
                ClaimGranted = false;
                ClaimReason = ex.Message;
            }
        }

        // Reported by whichever machine built her. On the server this records the site
        // directly; on a client it is the only way the server ever learns one exists.
        public static void ReportSited(Vector3 stand, Vector3 launch, string by)
        {
            // On the server nothing travels over the network: the site is recorded and the claim
            // released directly.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                RecordSite(stand, launch, by);
                _claimHolder = 0L;
                return;
            }
            try
            {
                var pkg = new ZPackage();
                pkg.Write(ClaimWire);
                pkg.Write(stand);
                pkg.Write(launch);
                // A null builder name goes over the wire as "admin"; RecordSite applies the same
                // default to an empty name.
                pkg.Write(by ?? "admin");
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcSited, pkg);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Sited her but could not tell the server: " + ex.Message);
            }
        }

        private static void RPC_Sited(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            try
            {
                // Reads in exactly the order ReportSited writes: wire int, stand, launch, builder.
                pkg.ReadInt();
                var stand = pkg.ReadVector3();
                var launch = pkg.ReadVector3();
                string by = pkg.ReadString();

                // Only consulted when the sender is not the grant holder. A report from the holder
                // is recorded whatever this returns.
                var verdict = NjordRole.SenderAdminVerdict(sender);
                // A report from the grant holder is trusted. A report without a claim is
                // undone only when the sender positively fails the admin check; one that
                // could not be checked is recorded.
                if (sender != _claimHolder)
                {
                    if (verdict == NjordRole.AdminVerdict.Unknown)
                        NjordDebug.Warn($"[Harbour] Could not tell whether {sender} is an admin; " +
                                        "accepting the siting report rather than undoing it.");
                    else if (verdict == NjordRole.AdminVerdict.NotAdmin)
                    {
                        NjordDebug.Warn($"[Harbour] Refused an unclaimed siting report from {sender}; " +
                                        "asking that machine to remove her again.");
                        // The unsite package carries only the stand. RPC_Unsite reads it back and
                        // removes Harbourmasters within RemoveExisting's default 25 m of it.
                        var unsite = new ZPackage();
                        unsite.Write(stand);
                        try { ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcUnsite, unsite); }
                        catch (Exception ex) { NjordDebug.Warn($"[Harbour] Could not ask {sender} to undo it: {ex.Message}"); }
                        return;
                    }
                }

                // Reaching this line means the report is accepted: it came from the holder, from a
                // confirmed admin, or from a sender whose status could not be determined.
                RecordSite(stand, launch, by);
                // Releases the claim whoever held it, so the next claimant does not have to wait
                // out ClaimTimeout.
                _claimHolder = 0L;
                NjordDebug.Log($"[Harbour] The Harbourmaster takes her post at {stand} (sited by {by}).");
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not record where she was sited: " + ex.Message);
            }
        }

        // The server refused her, so the machine that built her removes her again (only her, where she stands).
        private static void RPC_Unsite(long sender, ZPackage pkg)
        {
            // Runs on the machine that built her. Anything within 25 m of the refused stand is
            // removed, and the count is reported in the log line below.
            int removed = RemoveExisting(pkg.ReadVector3());
            _placed = false;
            NjordDebug.Log("[Harbour] The server refused this placement, so she has been removed " +
                           $"again ({removed}). You are probably not an admin on this server.");
        }

        /// <summary>
        /// Makes the given site the primary, then merges it into the list and rewrites the ledger.
        /// The primary fields always hold the latest reported site, while list entry 0 stays the
        /// first one recorded.
        /// </summary>
        private static void RecordSite(Vector3 stand, Vector3 launch, string by)
        {
            _stand = stand;
            _launch = launch;
            _placed = true;
            _placedBy = string.IsNullOrEmpty(by) ? "admin" : by;
            _placedAtUtc = DateTime.UtcNow;

            // Update the record this site already belongs to rather than adding another,
            // so reporting her standing in the same place twice is harmless.
            HarbourRecord existing = null;
            // Example: reporting (100,0,100) with a record at (105,0,100) is 5 m away, under 10,
            // so that record is updated in place. A record at (115,0,100) is 15 m away, so a new
            // record is appended.
            for (int i = 0; i < _harbours.Count; i++)
                if (Vector3.Distance(_harbours[i].Stand, stand) < 10f)
                {
                    existing = _harbours[i];
                    break;
                }

            if (existing != null)
            {
                existing.Stand = stand;
                existing.Launch = launch;
                existing.PlacedBy = _placedBy;
                existing.PlacedAtUtc = _placedAtUtc;
            }
            else
            {
                _harbours.Add(new HarbourRecord { Stand = stand, Launch = launch, PlacedBy = _placedBy, PlacedAtUtc = _placedAtUtc });
            }

            // Every recorded site rewrites the whole ledger file, not just the changed row.
            SaveLedger();
        }

        /// <summary>
        /// Drains the iterative ZDO query in one call, looping until it reports completion; the
        /// guard caps the loop. A missing ZDOMan or a failure reads as absent, which leaves the
        /// claim open to be granted.
        /// </summary>
        private static bool HarbourmasterExistsInWorld()
        {
            try
            {
                if (ZDOMan.instance == null) return false;
                List<ZDO> found = new List<ZDO>();
                int index = 0;
                int guard = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(NjordHarbourPrefab.PrefabName, found, ref index))
                {
                    if (++guard > 100000)
                    {
                        NjordDebug.Warn("[Harbour] Existence sweep did not terminate; assuming she is absent.");
                        break;
                    }
                }
                // Counts every matching ZDO, including ones in areas not currently loaded, unlike
                // RemoveExisting's scene search.
                return found.Count > 0;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Existence sweep failed: " + ex.Message);
                return false;
            }
        }

        // Builds the Harbourmaster at a site and reports it.
        public static void SiteHere(Vector3 stand, string by)
        {
            // Lay her foot on the measured floor rather than at the given height.
            if (NjordHarbourSite.FloorAt(stand, null, out float atSiting))
                stand.y = atSiting;

            // Where she faces: the water near her post.
            Vector3 launch = NjordHarbourSite.LaunchPointNear(stand);

            // Sets the primary fields locally but not _placed. That flag is only raised when
            // RecordSite accepts the report.
            _stand = stand;
            _launch = launch;

            // A second pass at the same site replaces the one already standing there
            // rather than adding another.
            RemoveExisting(stand, 3f);
            // The 3 m removal just before clears only a Harbourmaster standing almost exactly
            // here, so a repeat siting replaces her while other harbours are untouched.
            Spawn(stand, launch);

            // On the server this records the site immediately. On a client it is sent to the
            // server, whose RPC_Sited may order the placement undone.
            ReportSited(stand, launch, by);
        }

        // Sweeps the world's objects for a Harbourmaster, a little each frame, and
        // reports whether one was found.
        private static System.Collections.IEnumerator SweepForHarbourmaster(Action<bool> result)
        {
            // Runs the same query as HarbourmasterExistsInWorld spread over frames, yielding
            // between batches. The cursor is the static _sweepIndex, reset here and by Shutdown.
            List<ZDO> found = new List<ZDO>();
            _sweepIndex = 0;
            bool done = false;
            int guard = 0;
            while (!done)
            {
                try
                {
                    // A missing ZDOMan ends the sweep at once with whatever has been found so far.
                    done = ZDOMan.instance == null ||
                           ZDOMan.instance.GetAllZDOsWithPrefabIterative(NjordHarbourPrefab.PrefabName, found, ref _sweepIndex);
                }
                catch (Exception ex)
                {
                    NjordDebug.Warn("[Harbour] Sweep failed: " + ex.Message);
                    done = true;
                }
                if (++guard > 100000) { NjordDebug.Warn("[Harbour] Sweep did not terminate; abandoning it."); break; }
                if (!done) yield return null;
            }
            // The callback gets true when at least one was found. A failed or abandoned sweep
            // still reports whatever it found before stopping.
            result?.Invoke(found.Count > 0);
        }

        private static int _sweepIndex;

        /// <summary>
        /// Looks the prefab up by hash, which only resolves after NjordHarbourPrefab.Register has
        /// put the clone into the scene's named lookup.
        /// </summary>
        private static void Spawn(Vector3 at, Vector3 launch)
        {
            try
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(NjordHarbourPrefab.PrefabHash)
                    : null;
                if (prefab == null)
                {
                    NjordDebug.Warn("[Harbour] The Harbourmaster prefab is not registered; she cannot be placed.");
                    return;
                }

                // She is turned toward the water.
                Vector3 toward = launch - at;
                // Dropping the height keeps her upright. A horizontal offset under 0.1 m (squared
                // 0.01) falls back to the default rotation instead of normalising a near-zero
                // vector.
                toward.y = 0f;
                Quaternion rotation = toward.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toward.normalized)
                    : Quaternion.identity;

                // The given height is kept as placed, since the clone has had its SnapToGround
                // removed.
                GameObject go = UnityEngine.Object.Instantiate(prefab, at, rotation);
                NjordDebug.Log($"[Harbour] The Harbourmaster takes her post at {at}.");

                // Watch her for a while and put her back on the floor if she has sunk
                // below it.
                Plugin.Instance.StartCoroutine(Watchdog(go, at));
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not place the Harbourmaster: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks every 2 seconds for WatchdogSeconds and stops early once the object is destroyed.
        /// Only sinking is corrected; she is never moved down.
        /// </summary>
        private static System.Collections.IEnumerator Watchdog(GameObject go, Vector3 intended)
        {
            float elapsed = 0f;
            while (elapsed < WatchdogSeconds)
            {
                yield return new WaitForSeconds(2f);
                elapsed += 2f;
                if (go == null) yield break;
                try
                {
                    // If the floor cannot be measured on this check, it is skipped rather than
                    // moving her.
                    if (!NjordHarbourSite.FloorAt(intended, go.transform, out float floor)) continue;
                    // Positive when she is below the floor. Example: floor 12.0 and her y 11.5
                    // gives 0.5, at least 0.35, so she moves to 12.0; y 11.8 gives 0.2 and is left
                    // alone.
                    float error = floor - go.transform.position.y;
                    if (error < SunkTolerance) continue;

                    var view = go.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    // Ownership is taken first, so the position written to the ZDO below is
                    // written by its owner.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    // The intended x and z are restored too, so horizontal drift is undone along
                    // with the height.
                    Vector3 corrected = new Vector3(intended.x, floor, intended.z);
                    go.transform.position = corrected;
                    view.GetZDO()?.SetPosition(corrected);

                    NjordDebug.Info($"[Harbour] The Harbourmaster was {error:0.00}m below her post; put her back on it.");
                }
                catch (Exception ex)
                {
                    NjordDebug.Warn("[Harbour] Watchdog gave up: " + ex.Message);
                    yield break;
                }
            }
        }

        // Lets a caller that has decided where she goes give the site directly.
        public static void PlaceAt(Vector3 stand, string by) => SiteHere(stand, by);

        // Removes every Harbourmaster, restricted to those near a point when one is
        // given. With no point it clears the world.
        public static int RemoveExisting(Vector3? near = null, float radius = 25f)
        {
            // Searches only Trader components loaded in the scene, so Harbourmasters in unloaded
            // areas are not found. Returns how many were removed; after an exception, it returns
            // the count reached so far.
            int removed = 0;
            try
            {
                Trader[] traders = UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None);
                foreach (Trader trader in traders)
                {
                    // Only clones carrying NjordHarbourMark count, so the source trader and other
                    // traders are never removed.
                    if (!NjordHarbourPrefab.IsHarbourmaster(trader)) continue;
                    if (near.HasValue && Vector3.Distance(trader.transform.position, near.Value) > radius)
                        continue;

                    var view = trader.GetComponent<ZNetView>();
                    // An instance with a valid view is destroyed through ZNetScene after taking
                    // ownership. One without a valid view is destroyed as a plain object. Both are
                    // counted.
                    if (view != null && view.IsValid())
                    {
                        if (!view.IsOwner()) view.ClaimOwnership();
                        ZNetScene.instance?.Destroy(trader.gameObject);
                    }
                    else UnityEngine.Object.Destroy(trader.gameObject);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not remove the Harbourmaster: " + ex.Message);
            }
            return removed;
        }

        /// <summary>
        /// Clears every recorded site in memory and deletes the ledger. Unlike Shutdown, it leaves
        /// the claim and RPC registration state alone.
        /// </summary>
        public static void Forget()
        {
            _placed = false;
            _stand = Vector3.zero;
            _launch = Vector3.zero;
            _harbours.Clear();

            try
            {
                if (File.Exists(LedgerPath))
                    File.Delete(LedgerPath);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not clear " + LedgerPath + ": " + ex.Message);
            }
        }

        // Forgets only the harbours near one spot, in memory and on disk. With none
        // left this falls through to Forget, which clears the ledger outright.
        public static void ForgetNear(Vector3 near, float radius = 25f)
        {
            // Example with radius 25: records 10 m and 30 m from the point. The first is removed,
            // the second kept and promoted to primary below.
            _harbours.RemoveAll(h => Vector3.Distance(h.Stand, near) <= radius);

            if (_harbours.Count == 0)
            {
                Forget();
                return;
            }

            // The surviving first entry becomes the primary; _placed stays true because harbours
            // remain.
            _stand = _harbours[0].Stand;
            _launch = _harbours[0].Launch;
            _placedBy = _harbours[0].PlacedBy;
            _placedAtUtc = _harbours[0].PlacedAtUtc;
            SaveLedger();
        }

        /// <summary>
        /// Rebuilds the list from the ledger. It is called only on the server during startup, and
        /// any read or parse exception leaves whatever was loaded so far.
        /// </summary>
        private static void LoadLedger()
        {
            try
            {
                if (!File.Exists(LedgerPath)) return;

                // Every harbour this world has built, in the order they were recorded.
                // The single stand/launch/placedby/placedat records describe the first
                // one; a ledger with only those loads to one harbour.
                _harbours.Clear();
                var loadedStand = Vector3.zero;
                var loadedLaunch = Vector3.zero;
                bool gotPrimary = false;
                string primaryBy = "auto";
                DateTime primaryAt = DateTime.UtcNow;

                // Each line is split on tabs. Lines with fewer than two fields are skipped, and
                // kinds are matched case-insensitively after trimming.
                foreach (string line in File.ReadAllLines(LedgerPath))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 2) continue;
                    string kind = p[0].Trim().ToLowerInvariant();

                    switch (kind)
                    {
                        case "harbour":
                            // A harbour row is kind, stand x y z, launch x y z, then an optional
                            // builder and time. TryVector expects the kind in slot 0, hence the
                            // empty leading element.
                            if (p.Length < 7
                                || !TryVector(new[] { "", p[1], p[2], p[3] }, out var stand)
                                || !TryVector(new[] { "", p[4], p[5], p[6] }, out var launch))
                                continue;
                            string by = p.Length > 7 ? p[7] : "auto";
                            // With no time field the record gets the load time. A field that fails
                            // to parse leaves DateTime's default value, because TryParse always
                            // overwrites its out argument.
                            var at = DateTime.UtcNow;
                            if (p.Length > 8)
                                DateTime.TryParse(p[8], CultureInfo.InvariantCulture,
                                    DateTimeStyles.AdjustToUniversal, out at);
                            _harbours.Add(new HarbourRecord { Stand = stand, Launch = launch, PlacedBy = by, PlacedAtUtc = at });
                            break;
                        case "stand":
                            if (!TryVector(p, out var s)) continue;
                            loadedStand = s;
                            gotPrimary = true;
                            break;
                        case "launch":
                            if (!TryVector(p, out var l)) continue;
                            loadedLaunch = l;
                            break;
                        case "placedby":
                            // The builder name is taken from the second field as-is, without
                            // trimming.
                            primaryBy = p[1];
                            break;
                        case "placedat":
                            DateTime.TryParse(p[1], CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal, out primaryAt);
                            break;
                    }
                }

                // An older ledger carries only the single harbour - fold it into the
                // list so the rest of the plugin sees one consistent place to look.
                if (_harbours.Count == 0 && gotPrimary)
                    _harbours.Add(new HarbourRecord
                    {
                        Stand = loadedStand, Launch = loadedLaunch, PlacedBy = primaryBy, PlacedAtUtc = primaryAt
                    });

                if (_harbours.Count > 0)
                {
                    _stand = _harbours[0].Stand;
                    _launch = _harbours[0].Launch;
                    _placedBy = _harbours[0].PlacedBy;
                    _placedAtUtc = _harbours[0].PlacedAtUtc;
                    _placed = true;
                    NjordDebug.Info($"[Harbour] {_harbours.Count} harbour site(s) read from " +
                                    $"{LedgerFileName}. Primary at {_stand}.");
                }
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not read " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores parts[0] and needs at least four entries. Numbers parse with the invariant
        /// culture, so "1.5" reads the same on every locale; one bad number fails the whole vector
        /// and leaves it at zero.
        /// </summary>
        private static bool TryVector(string[] parts, out Vector3 v)
        {
            v = Vector3.zero;
            if (parts.Length < 4) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return false;
            v = new Vector3(x, y, z);
            return true;
        }

        private static void SaveLedger()
        {
            try
            {
                // Creates the export folder if it does not exist yet, so the first write on a
                // fresh install does not fail.
                Directory.CreateDirectory(NjordAltetecExport.Folder);

                // The single primary records are written first, then one row for every
                // harbour this world has built.
                var sb = new StringBuilder();
                // Primary rows come first so LoadLedger can still read a ledger written with only
                // these.
                sb.Append("stand\t").Append(F(_stand.x)).Append('\t').Append(F(_stand.y)).Append('\t').Append(F(_stand.z)).Append('\n');
                sb.Append("launch\t").Append(F(_launch.x)).Append('\t').Append(F(_launch.y)).Append('\t').Append(F(_launch.z)).Append('\n');
                sb.Append("placedby\t").Append(_placedBy).Append('\n');
                sb.Append("placedat\t").Append(_placedAtUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\n');

                for (int i = 0; i < _harbours.Count; i++)
                {
                    var h = _harbours[i];
                    sb.Append("harbour\t")
                      .Append(F(h.Stand.x)).Append('\t').Append(F(h.Stand.y)).Append('\t').Append(F(h.Stand.z)).Append('\t')
                      .Append(F(h.Launch.x)).Append('\t').Append(F(h.Launch.y)).Append('\t').Append(F(h.Launch.z)).Append('\t')
                      .Append(h.PlacedBy ?? "auto").Append('\t')
                      .Append(h.PlacedAtUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
                }

                // Overwrites the file completely each time; there is no append or merge with its
                // earlier content.
                File.WriteAllText(LedgerPath, sb.ToString());
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not write " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Up to three decimals with the invariant culture: 12.34567 becomes "12.346" and 3 becomes
        /// "3". TryVector reads these back, so precision finer than a millimetre is lost on reload.
        /// </summary>
        private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // Placed on a cloned shell only. Its presence is what stops the plugin mistaking
    // Haldor - or a barkeep cloned from him - for this shipyard's keeper.
    public class NjordHarbourMark : MonoBehaviour { }

    // ---------------------------------------------------------------------
    // Njord's own prefab, cloned from Haldor.
    // ---------------------------------------------------------------------
    public static class NjordHarbourPrefab
    {
        /// <summary>
        /// The clone's object name and, hashed, the key for ZNetScene lookup and for the ZDO prefab
        /// sweeps.
        /// </summary>
        public const string PrefabName = "Njord_Harbourmaster";
        public const string SourcePrefab = "Haldor";

        /// <summary>
        /// Built once per process and reused on later scene registrations.
        /// </summary>
        private static GameObject _clone;
        /// <summary>
        /// An inactive parent kept across scene loads, so the cloned template never runs as a live
        /// object.
        /// </summary>
        private static GameObject _hidden;

        public static int PrefabHash => StringExtensionMethods.GetStableHashCode(PrefabName);
        public static GameObject Prefab => _clone;

        // Idempotent: builds the clone once and registers it with the scene.
        public static void EnsureRegistered(ZNetScene scene)
        {
            // Registration runs on every call even when the clone already exists, so a new
            // ZNetScene instance also gets it.
            if (scene == null) return;
            try
            {
                if (_clone == null)
                    _clone = Build(scene);
                if (_clone == null) return;
                Register(scene, _clone);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not register the Harbourmaster: " + ex.Message);
            }
        }

        private static GameObject Build(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab(SourcePrefab);
            if (source == null)
            {
                NjordDebug.Warn("[Harbour] Haldor is not in this world's prefab list; the Harbourmaster cannot be built.");
                return null;
            }

            // The holder is created once and reused for any later build.
            if (_hidden == null)
            {
                _hidden = new GameObject("NjordHarbourPrefabs");
                _hidden.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hidden);
            }

            // Because the parent is inactive, the copy does not activate, and Unity does not call
            // Awake on its components while it is only a template.
            GameObject go = UnityEngine.Object.Instantiate(source, _hidden.transform);
            go.name = PrefabName;

            // Without a Trader component there is nothing to rename or re-stock, and
            // IsHarbourmaster could never find her, so the copy is discarded.
            Trader trader = go.GetComponent<Trader>();
            if (trader == null)
            {
                NjordDebug.Warn("[Harbour] The cloned trader has no Trader component; abandoning the Harbourmaster.");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // Haldor's wares and dialogue are replaced, so nothing of his is on sale
            // under another name.
            trader.m_name = VendorName;
            // Emptying the stock, use-item and conditional dialogue lists means the clone offers
            // nothing from the source trader.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
            trader.m_randomGreets = new List<string>
            {
                "Fair winds. You'll be wanting a keel under you.",
                "Ah - another one washed up on my beach.",
                "Come in off the water, then."
            };
            trader.m_randomGoodbye = new List<string>
            {
                "Mind the rocks.",
                "Njord keep your keel dry.",
                "Off with you, and don't sink her."
            };
            trader.m_randomTalk = new List<string>
            {
                "Every Viking wants a longship. Most of them want a raft and won't say so.",
                "I've re-nailed more hulls than you've seen sunrises.",
                "A boat is a hole in the water. Mine are better holes.",
                "Name her before you sail her. She'll notice."
            };
            trader.m_randomStartTrade = new List<string>
            {
                "Timber's timber. Show me yours.",
                "Let's see what you're carrying."
            };
            trader.m_randomBuy = new List<string> { "She's yours. Treat her kindly." };
            trader.m_randomSell = new List<string> { "Aye." };
            trader.m_randomGiveItemNo = new List<string> { "I've no use for that." };
            trader.m_randomUseItemAlreadyRecieved = new List<string> { "You've had that from me already." };

            // SnapToGround is removed so the height she is given at siting is the one
            // that sticks.
            var snap = go.GetComponent<SnapToGround>();
            if (snap != null)
                UnityEngine.Object.DestroyImmediate(snap);
            // The mark is what IsHarbourmaster tests, so the source trader itself is never treated
            // as the Harbourmaster.
            if (go.GetComponent<NjordHarbourMark>() == null)
                go.AddComponent<NjordHarbourMark>();
            NjordDebug.Info("[Harbour] Harbourmaster prefab built from Haldor.");
            return go;
        }

        private static void Register(ZNetScene scene, GameObject clone)
        {
            // The Contains check keeps repeated registration from adding the clone to the list
            // twice.
            if (!scene.m_prefabs.Contains(clone))
                scene.m_prefabs.Add(clone);

            // m_namedPrefabs is not public, so it is reached by reflection. Without the dictionary
            // entry, Spawn's GetPrefab by hash cannot find her.
            FieldInfo named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (named == null)
            {
                NjordDebug.Warn("[Harbour] ZNetScene.m_namedPrefabs is gone; the Harbourmaster cannot be looked up by hash.");
                return;
            }

            // Assigning by index overwrites an existing entry instead of throwing on a duplicate
            // key.
            if (named.GetValue(scene) is Dictionary<int, GameObject> dictionary)
                dictionary[PrefabHash] = clone;
        }

        // ------------------------------------------------------------------
        // Name
        // ------------------------------------------------------------------

        public static string VendorName
        {
            get
            {
                string configured = NjordConfig.Vendor_Name != null
                    ? NjordConfig.Vendor_Name.Value
                    : null;
                // An unbound config or an empty configured name falls back to "Harbourmaster".
                return string.IsNullOrEmpty(configured) ? "Harbourmaster" : configured;
            }
        }

        public static bool IsHarbourmaster(Trader trader)
        {
            // Tests for the marker component rather than the name, so a renamed vendor is still
            // recognised.
            return trader != null && trader.GetComponent<NjordHarbourMark>() != null;
        }
    }
}
