/*
 * Sites the Harbourmaster vendor once per world and remembers where. A machine that can measure
 * the ground asks the server for the right to site her; RPC_Claim and ServerDecide answer into the
 * Claim* properties. The holder spawns her with SiteHere and reports stand and launch point back.
 * The server records these through RecordSite in a tab-separated ledger, exposed as Stand, Launch
 * and IsPlaced. A timed claim lock stops two machines siting her at once, and unclaimed reports
 * from non-admins are undone with an Unsite RPC. InitWhenReady must run first, since it registers
 * the RPCs and loads the ledger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    public class NjordHarbourMark : MonoBehaviour
    {
    }

    public static class NjordHarbour
    {
        public const string LedgerFileName = "njord_harbour.tsv";

        /// <summary>
        /// The watchdog checks every 2 s for this long, which makes 15 checks.
        /// </summary>
        private const float WatchdogSeconds = 30f;
        /// <summary>
        /// Metres below the measured floor before the watchdog moves her back up: 0.5 m sunk is
        /// corrected, 0.2 m is left alone.
        /// </summary>
        private const float SunkTolerance = 0.35f;

        private static bool _initialized = false;

        /// <summary>
        /// Only the server sets this true, through the ledger or RecordSite; RPC_Unsite and Forget
        /// clear it.
        /// </summary>
        private static bool _placed = false;
        private static Vector3 _stand = Vector3.zero;
        private static Vector3 _launch = Vector3.zero;
        private static DateTime _placedAtUtc;
        /// <summary>
        /// Cursor of SweepForHarbourmaster, reset at the start of each sweep; being static, it is
        /// shared by all sweeps.
        /// </summary>
        private static int _sweepIndex = 0;

        private const string RpcClaim  = "Njord_HarbourClaim";
        private const string RpcGrant  = "Njord_HarbourGrant";
        private const string RpcSited  = "Njord_HarbourSited";
        private const string RpcUnsite = "Njord_HarbourUnsite";
        /// <summary>
        /// First value in every harbour payload; receivers read and discard it.
        /// </summary>
        private const int ClaimWire = 1;
        /// <summary>
        /// Seconds a claim blocks other machines before it lapses.
        /// </summary>
        private const float ClaimTimeout = 30f;

        private static bool _rpcRegistered = false;
        /// <summary>
        /// Peer that holds the siting claim, 0 when nobody does; cleared once a site is recorded.
        /// </summary>
        private static long _claimHolder = 0L;
        /// <summary>
        /// Time.realtimeSinceStartup when the current claim was taken or refreshed.
        /// </summary>
        private static float _claimAt = 0f;

        public static bool IsPlaced
        {
            get { return _placed; }
        }

        public static Vector3 Stand
        {
            get { return _stand; }
        }

        public static Vector3 Launch
        {
            get { return _launch; }
        }

        /// <summary>
        /// Master vendor switch, also required by NjordFirstBoat.Enabled; a missing entry counts as
        /// off.
        /// </summary>
        public static bool VendorEnabled
        {
            get
            {
                return NjordConfig.Vendor_Enable != null && NjordConfig.Vendor_Enable.Value;
            }
        }

        internal static string LedgerPath
        {
            get { return Path.Combine(NjordAltetecExport.Folder, LedgerFileName); }
        }

        /// <summary>
        /// Runs once per session. The flag is set first so a second start returns at once, and it
        /// is cleared again if the network never appears so a later start can retry.
        /// </summary>
        public static IEnumerator InitWhenReady()
        {
            if (_initialized) yield break;
            _initialized = true;

            float waited = 0f;
            // Waits up to 60 s of frame time for the network, the RPC layer and the zone system.
            while ((ZNet.instance == null || ZRoutedRpc.instance == null || ZoneSystem.instance == null)
                   && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // Only the network and RPC layer are required; the zone system may still be missing at
            // this point.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                NjordDebug.Warn("[Harbour] The network layer never came up; the shipyard is shut for this session.");
                _initialized = false;
                yield break;
            }

            NjordRole.Forget();
            // Both RPC sets are registered on every machine, since each machine both sends and
            // receives.
            NjordFirstBoat.RegisterRpc();
            RegisterRpc();

            // Only machines that can measure ground watch for the spawn area and site her; the
            // others just answer or record.
            if (NjordRole.CanMeasureGround)
                Plugin.Instance.StartCoroutine(NjordHarbourSiter.WatchForSpawn());

            // The ledger is server state; clients never load it.
            if (!ZNet.instance.IsServer()) yield break;
            LoadLedger();

            // The site is loaded even when the vendor is off, so the recorded place is known
            // whenever ServerDecide next checks the switch.
            if (!VendorEnabled)
            {
                NjordDebug.Info("[Harbour] Vendor_Enable is off; the Harbourmaster stays ashore.");
                yield break;
            }

            NjordDebug.Log("[Harbour] Njord waits for a machine with the spawn loaded to site the Harbourmaster; a headless server has no ground to measure.");
        }

        /// <summary>
        /// Resets everything this class keeps for a session, so the next InitWhenReady starts fresh
        /// and registers the RPCs again.
        /// </summary>
        public static void Shutdown()
        {
            _initialized = false;
            _placed = false;
            _placedBy = "auto";
            _stand = Vector3.zero;
            _launch = Vector3.zero;
            _sweepIndex = 0;
            _rpcRegistered = false;
            _claimHolder = 0L;
            ClaimAnswered = false;
            ClaimGranted = false;
            NjordShipyardCosts.Reset();
        }

        /// <summary>
        /// False when there is no heightmap at the point or when it still has a rebuild queued; any
        /// exception counts as settled.
        /// </summary>
        internal static bool GroundIsSettled(Vector3 point)
        {
            try
            {
                Heightmap hm = Heightmap.FindHeightmap(point);
                if (hm == null) return false;
                return !hm.HaveQueuedRebuild();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Client-side answer to the last RequestClaim; callers poll ClaimAnswered, then read the
        /// other three.
        /// </summary>
        public static bool ClaimAnswered { get; private set; } = false;
        public static string ClaimReason { get; private set; } = "";
        public static bool ClaimGranted { get; private set; } = false;
        /// <summary>
        /// The server's recorded stand, or zero when it has none.
        /// </summary>
        public static Vector3 ClaimStand { get; private set; } = Vector3.zero;

        public static void RegisterRpc()
        {
            if (_rpcRegistered || ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcClaim,  RPC_Claim);
                ZRoutedRpc.instance.Register<ZPackage>(RpcGrant,  RPC_Grant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSited,  RPC_Sited);
                ZRoutedRpc.instance.Register<ZPackage>(RpcUnsite, RPC_Unsite);
                _rpcRegistered = true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not register the harbour RPCs: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the previous answer before sending, so ClaimAnswered turning true means this
        /// request was answered.
        /// </summary>
        public static void RequestClaim()
        {
            ClaimAnswered = false;
            ClaimGranted = false;
            ClaimStand = Vector3.zero;
            ClaimReason = "";
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ClaimWire);
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcClaim, new object[] { pkg });
            }
            catch (Exception ex)
            {
                // A failed send is reported as an answered, refused claim, with the exception
                // message as its reason.
                ClaimAnswered = true;
                ClaimReason = ex.Message;
                NjordDebug.Warn("[Harbour] Could not ask to site the Harbourmaster: " + ex.Message);
            }
        }

        /// <summary>
        /// Used on the server's own machine, where no round trip is needed. It decides with this
        /// session's ID as the claimant and returns the recorded stand, or zero.
        /// </summary>
        public static bool TakeClaimLocally(out Vector3 recordedStand, out string why)
        {
            recordedStand = _placed ? _stand : Vector3.zero;
            return ServerDecide(ZDOMan.GetSessionID(), out why);
        }

        private static void RPC_Claim(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;

            bool granted;
            string why;
            // Decides before replying, so the claim lock is taken even if the reply then fails.
            granted = ServerDecide(sender, out why);

            try
            {
                // Reply is version, granted, recorded stand or zero, then reason; RPC_Grant reads
                // it in this order.
                ZPackage reply = new ZPackage();
                reply.Write(ClaimWire);
                reply.Write(granted);
                reply.Write(_placed ? _stand : Vector3.zero);
                reply.Write(why ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, new object[] { reply });
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not answer a siting request: " + ex.Message);
            }

            NjordDebug.Info(string.Format(
                "[Harbour] Siting request from {0}: {1} ({2}).",
                sender, granted ? "GRANTED" : "denied", why));
        }

        /// <summary>
        /// Checks run in order: vendor off, Harbourmaster already present, no recorded site with
        /// auto-placing off, then the claim lock. The lock refuses a different peer for
        /// ClaimTimeout seconds. With a claim taken at 100 s, another peer asking at 120 s is
        /// refused, while one asking at 131 s is granted and becomes the holder. The same peer
        /// asking again refreshes its own claim.
        /// </summary>
        private static bool ServerDecide(long sender, out string why)
        {
            if (!VendorEnabled) { why = "the vendor is disabled"; return false; }
            if (HarbourmasterExistsInWorld()) { why = "she is already in this world"; return false; }
            if (!_placed && (NjordConfig.Vendor_AutoPlace == null || !NjordConfig.Vendor_AutoPlace.Value))
            {
                why = "Vendor_AutoPlace is off and no site is recorded";
                return false;
            }

            float now = Time.realtimeSinceStartup;
            if (_claimHolder != 0 && _claimHolder != sender && now - _claimAt < ClaimTimeout)
            {
                why = "another machine is siting her";
                return false;
            }

            _claimHolder = sender;
            _claimAt = now;
            why = _placed ? "granted, at the recorded site" : "granted, choose a site";
            return true;
        }

        private static void RPC_Grant(long sender, ZPackage pkg)
        {
            // Marked answered first, so even an unreadable reply ends the caller's wait, with
            // ClaimGranted false and the exception as its reason.
            ClaimAnswered = true;
            try
            {
                if (pkg == null) return;
                // Version value, read only to move past it.
                pkg.ReadInt();
                ClaimGranted = pkg.ReadBool();
                ClaimStand   = pkg.ReadVector3();
                ClaimReason  = pkg.ReadString();
            }
            catch (Exception ex)
            {
                ClaimGranted = false;
                ClaimReason  = ex.Message;
            }
        }

        /// <summary>
        /// The server records the site itself and releases the claim. Any other machine sends
        /// stand, launch point and who sited her (admin when null) to RPC_Sited.
        /// </summary>
        public static void ReportSited(Vector3 stand, Vector3 launch, string by)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                RecordSite(stand, launch, by);
                _claimHolder = 0;
                return;
            }

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ClaimWire);
                pkg.Write(stand);
                pkg.Write(launch);
                pkg.Write(by ?? "admin");
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcSited, new object[] { pkg });
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Sited her but could not tell the server: " + ex.Message);
            }
        }

        private static void RPC_Sited(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (pkg == null) return;

            try
            {
                pkg.ReadInt();
                Vector3 stand  = pkg.ReadVector3();
                Vector3 launch = pkg.ReadVector3();
                string by      = pkg.ReadString();

                // The claim holder is accepted outright. For anyone else the admin verdict
                // decides: an admin is accepted, an unknown verdict is accepted with a warning,
                // and NotAdmin is refused and told to remove her.
                NjordRole.AdminVerdict verdict = NjordRole.SenderAdminVerdict(sender);
                if (sender != _claimHolder && verdict == NjordRole.AdminVerdict.Unknown)
                {
                    NjordDebug.Warn(string.Format(
                        "[Harbour] Could not tell whether {0} is an admin; ", sender)
                        + "accepting the siting report rather than undoing it.");
                }
                if (sender != _claimHolder && verdict == NjordRole.AdminVerdict.NotAdmin)
                {
                    NjordDebug.Warn(string.Format(
                        "[Harbour] Refused an unclaimed siting report from {0}; ", sender)
                        + "asking that machine to remove her again.");
                    try
                    {
                        ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcUnsite, new object[] { new ZPackage() });
                    }
                    catch (Exception ex)
                    {
                        NjordDebug.Warn(string.Format(
                            "[Harbour] Could not ask {0} to undo it: {1}", sender, ex.Message));
                    }
                    return;
                }

                // Recording releases the claim, so another machine may site her later.
                RecordSite(stand, launch, by);
                _claimHolder = 0;
                NjordDebug.Log(string.Format("[Harbour] The Harbourmaster takes her post at {0} (sited by {1}).", stand, by));
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not record where she was sited: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the machine whose report was refused: removes every Harbourmaster it has and
        /// clears its site flag.
        /// </summary>
        private static void RPC_Unsite(long sender, ZPackage pkg)
        {
            int removed = RemoveExisting();
            _placed = false;
            NjordDebug.Log(
                "[Harbour] The server refused this placement, so she has been removed "
                + string.Format("again ({0}). You are probably not an admin on this server.", removed));
        }

        /// <summary>
        /// Overwrites the whole site record and the ledger; an empty name is stored as admin, and
        /// the time is the current UTC time.
        /// </summary>
        private static void RecordSite(Vector3 stand, Vector3 launch, string by)
        {
            _stand     = stand;
            _launch    = launch;
            _placed    = true;
            _placedBy  = string.IsNullOrEmpty(by) ? "admin" : by;
            _placedAtUtc = DateTime.UtcNow;
            SaveLedger();
        }

        /// <summary>
        /// Collects every Harbourmaster ZDO in one call, repeating the iterative search until it
        /// reports completion, up to 100000 batches. A missing ZDO manager or an exception counts
        /// as absent.
        /// </summary>
        private static bool HarbourmasterExistsInWorld()
        {
            try
            {
                if (ZDOMan.instance == null) return false;
                List<ZDO> found = new List<ZDO>();
                int index = 0;
                int guard = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                          "Njord_Harbourmaster", found, ref index))
                {
                    if (++guard > 100000)
                    {
                        NjordDebug.Warn("[Harbour] Existence sweep did not terminate; assuming she is absent.");
                        break;
                    }
                }
                return found.Count > 0;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Existence sweep failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Snaps the stand to the floor when FloorAt finds one, otherwise keeping the given height.
        /// _stand and _launch are set before Spawn because Spawn faces her toward _launch. Existing
        /// Harbourmasters are removed first so only one stands, and the report then records the
        /// site on the server or sends it there.
        /// </summary>
        public static void SiteHere(Vector3 stand, string by)
        {
            float floor;
            if (NjordHarbourSite.FloorAt(stand, null, out floor))
            {
                stand.y = floor;
            }

            _stand  = stand;
            _launch = NjordHarbourSite.LaunchPointNear(stand);

            RemoveExisting();
            Spawn(stand);
            ReportSited(_stand, _launch, by);
        }

        /// <summary>
        /// Runs the same search as HarbourmasterExistsInWorld but yields a frame between batches.
        /// The callback receives whether any was found, including after a failure or after the
        /// guard stops the loop.
        /// </summary>
        private static IEnumerator SweepForHarbourmaster(Action<bool> result)
        {
            List<ZDO> found = new List<ZDO>();
            _sweepIndex = 0;
            bool done = false;
            int guard = 0;

            while (!done)
            {
                try
                {
                    done = ZDOMan.instance == null
                           || ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                                 "Njord_Harbourmaster", found, ref _sweepIndex);
                }
                catch (Exception ex)
                {
                    NjordDebug.Warn("[Harbour] Sweep failed: " + ex.Message);
                    done = true;
                }

                if (++guard > 100000)
                {
                    NjordDebug.Warn("[Harbour] Sweep did not terminate; abandoning it.");
                    break;
                }

                // Yields only while the search still has batches left.
                if (!done) yield return null;
            }

            result?.Invoke(found.Count > 0);
        }

        private static void Spawn(Vector3 at)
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

                // She faces the launch point across the ground only. When it is under 0.1 m away
                // horizontally (squared length 0.01) she keeps the default rotation. Stand (0,5,0)
                // and launch (3,0,4) give the flat direction (3,0,4), normalised to (0.6,0,0.8).
                Vector3 look = _launch - at;
                look.y = 0f;
                Quaternion rot = look.sqrMagnitude > 0.01f
                                 ? Quaternion.LookRotation(look.normalized)
                                 : Quaternion.identity;

                GameObject go = UnityEngine.Object.Instantiate(prefab, at, rot);
                NjordDebug.Log(string.Format("[Harbour] The Harbourmaster takes her post at {0}.", at));
                // Watches the new instance for the next WatchdogSeconds.
                Plugin.Instance.StartCoroutine(Watchdog(go, at));
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not place the Harbourmaster: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 2 s for WatchdogSeconds, compares her height with the floor at her intended post.
        /// When she is SunkTolerance or more below it, she and her ZDO are moved back to the post
        /// at floor height. A check with no floor is skipped, and the loop ends early when she is
        /// destroyed or a check throws.
        /// </summary>
        private static IEnumerator Watchdog(GameObject go, Vector3 intended)
        {
            float elapsed = 0f;
            while (elapsed < WatchdogSeconds)
            {
                yield return new WaitForSeconds(2f);
                elapsed += 2f;

                if (go == null) yield break;

                try
                {
                    float floor;
                    if (!NjordHarbourSite.FloorAt(intended, go.transform, out floor)) continue;

                    float sunk = floor - go.transform.position.y;
                    if (sunk < SunkTolerance) continue;

                    ZNetView view = go.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    // Ownership is claimed before moving her, so this machine may write her ZDO
                    // position.
                    if (!view.IsOwner()) view.ClaimOwnership();

                    Vector3 onTrack = new Vector3(intended.x, floor, intended.z);
                    go.transform.position = onTrack;
                    view.GetZDO()?.SetPosition(onTrack);

                    NjordDebug.Info(string.Format(
                        "[Harbour] The Harbourmaster was {0:0.00}m below her post; put her back on it.", sunk));
                }
                catch (Exception ex)
                {
                    NjordDebug.Warn("[Harbour] Watchdog gave up: " + ex.Message);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Does the same as SiteHere.
        /// </summary>
        public static void PlaceAt(Vector3 stand, string by)
        {
            SiteHere(stand, by);
        }

        /// <summary>
        /// Removes every Trader that NjordHarbourPrefab identifies as the Harbourmaster and returns
        /// how many were removed. Networked ones are destroyed through ZNetScene after claiming
        /// ownership, and ones without a valid view are destroyed as plain objects. An exception
        /// stops the loop and returns the count so far.
        /// </summary>
        public static int RemoveExisting()
        {
            int removed = 0;
            try
            {
                Trader[] all = UnityEngine.Object.FindObjectsOfType<Trader>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (!NjordHarbourPrefab.IsHarbourmaster(all[i])) continue;

                    ZNetView view = all[i].GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        if (!view.IsOwner()) view.ClaimOwnership();
                        ZNetScene.instance?.Destroy(all[i].gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(all[i].gameObject);
                    }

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
        /// Clears the in-memory site and deletes the ledger, so the next claim is decided as if no
        /// site were recorded.
        /// </summary>
        public static void Forget()
        {
            _placed = false;
            _stand = Vector3.zero;
            _launch = Vector3.zero;
            try
            {
                if (File.Exists(LedgerPath)) File.Delete(LedgerPath);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not clear " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each line is a key followed by tab-separated values. Keys are trimmed and
        /// case-insensitive, and unknown keys and lines with fewer than two columns are skipped.
        /// Only a stand line with three readable numbers marks the site as placed. Launch is taken
        /// only when readable, placedby as written, and placedat is parsed as UTC.
        /// </summary>
        private static void LoadLedger()
        {
            try
            {
                if (!File.Exists(LedgerPath)) return;
                string[] lines = File.ReadAllLines(LedgerPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    if (parts.Length < 2) continue;

                    switch (parts[0].Trim().ToLowerInvariant())
                    {
                        case "stand":
                            Vector3 s;
                            if (!TryVector(parts, out s)) break;
                            _stand  = s;
                            _placed = true;
                            break;

                        case "launch":
                            Vector3 l;
                            if (TryVector(parts, out l)) _launch = l;
                            break;

                        case "placedby":
                            _placedBy = parts[1];
                            break;

                        case "placedat":
                            DateTime.TryParse(parts[1], CultureInfo.InvariantCulture,
                                              DateTimeStyles.AdjustToUniversal, out _placedAtUtc);
                            break;
                    }
                }

                if (_placed)
                    NjordDebug.Info(string.Format("[Harbour] Site read from {0}: {1}.", LedgerFileName, _stand));
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not read " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads columns 1 to 3 as invariant-culture floats, so stand, 10.5, 32, -4.25 gives (10.5,
        /// 32, -4.25). Fewer than four columns or any unreadable number gives false and zero.
        /// </summary>
        private static bool TryVector(string[] parts, out Vector3 v)
        {
            v = Vector3.zero;
            if (parts.Length < 4) return false;
            float x, y, z;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Rewrites the whole file as four lines in the keys LoadLedger reads: stand, launch,
        /// placedby, placedat.
        /// </summary>
        private static void SaveLedger()
        {
            try
            {
                Directory.CreateDirectory(NjordAltetecExport.Folder);
                StringBuilder sb = new StringBuilder();
                sb.Append("stand\t").Append(F(_stand.x)).Append('\t').Append(F(_stand.y)).Append('\t').Append(F(_stand.z)).Append('\n');
                sb.Append("launch\t").Append(F(_launch.x)).Append('\t').Append(F(_launch.y)).Append('\t').Append(F(_launch.z)).Append('\n');
                sb.Append("placedby\t").Append(_placedBy).Append('\n');
                sb.Append("placedat\t").Append(_placedAtUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(LedgerPath, sb.ToString());
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Harbour] Could not write " + LedgerPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// At most three decimals in invariant culture, so the file reads back the same on any
        /// locale: 10.12345 becomes 10.123 and 32 stays 32.
        /// </summary>
        private static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Who sited her; auto until a site is recorded or read, and reset to auto by Shutdown.
        /// </summary>
        private static string _placedBy = "auto";
    }
}
