using System.Collections;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Watches, once a session, for the world spawn to be loaded and its ground settled on this
    /// machine, then sites the harbour near it.
    ///
    /// An authority claims the site itself; a client asks the server for the claim and only
    /// goes on when it is granted.
    /// </summary>
    public static class NjordHarbourSiter
    {
        private static bool _attemptedThisSession;
        private static bool _announcedWait; // one line per session, however long the watch runs

        /// <summary>Lets the next session watch again.</summary>
        public static void Forget()
        {
            _attemptedThisSession = false;
            _announcedWait = false;
        }

        public static IEnumerator WatchForSpawn()
        {
            // A dedicated server never starts watching; hosts and clients do, and the claim
            // decides who sites.
            if (!NjordRole.CanMeasureGround) yield break; // only a machine that loads the zones can measure ground

            int waits = 0;
            // Set just before Site runs, so a session sites at most once even if Site gives up.
            while (!_attemptedThisSession)
            {
                yield return new WaitForSeconds(5f);
                if (ZNet.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) continue;
                if (!NjordHarbour.VendorEnabled) continue;
                if (!NjordHarbourSite.TryGetSpawnPoint(out Vector3 spawn)) continue; // not generated yet - keep watching

                if (!_announcedWait)
                {
                    _announcedWait = true;
                    NjordDebug.Log($"[Harbour] Watching for the world spawn {spawn} to load on this " +
                                    "machine; the Harbourmaster is sited by whoever gets there.");
                }
                if (!ZoneSystem.instance.IsZoneLoaded(spawn))
                {
                    // Say so once a minute.
                    if (++waits % 12 == 0)
                        NjordDebug.Info($"[Harbour] Still watching: the spawn zone {spawn} is not loaded here.");
                    continue;
                }
                // Wait for the ground to settle before siting on it.
                if (!NjordHarbour.GroundIsSettled(spawn)) continue;

                _attemptedThisSession = true;
                yield return Site(spawn);
            }
        }

        public static IEnumerator Site(Vector3 near)
        {
            NjordHarbour.RegisterRpc();

            Vector3 claimed;
            // Only the authority claims directly; a client must wait for the server's answer.
            if (NjordRole.IsAuthority)
            {
                if (!NjordHarbour.TakeClaimLocally(out claimed, out string refusal))
                {
                    NjordDebug.Info($"[Harbour] Not siting her here: {refusal}.");
                    yield break;
                }
            }
            else
            {
                NjordHarbour.RequestClaim();
                // Polls every half second for up to 10 s; no answer leaves ClaimGranted false and
                // the client stops.
                for (float t = 0f; t < 10f && !NjordHarbour.ClaimAnswered; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);

                if (!NjordHarbour.ClaimGranted)
                {
                    NjordDebug.Log("[Harbour] The server did not grant siting to this machine" +
                                    (string.IsNullOrEmpty(NjordHarbour.ClaimReason)
                                        ? " (no answer)."
                                        : $": {NjordHarbour.ClaimReason}."));
                    yield break;
                }
                claimed = NjordHarbour.ClaimStand;
            }

            Vector3 stand;

            // A zero or near-zero vector means the claim carries no stand, so one is searched for
            // here.
            if (claimed.sqrMagnitude > 0.01f)
            {
                // The claim already carries a stand.
                stand = claimed;
            }
            else
            {
                NjordHarbourSite.Site site = NjordHarbourSite.FindNear(near);
                if (!site.Found)
                {
                    NjordDebug.Log("[Harbour] No shoreline near the world spawn suits a harbour - no beach in the " +
                                    "waterline band with deep enough water off it. Place her by hand with njord.harbour.place.");
                    yield break;
                }
                stand = site.Stand;
            }

            // Give the ground under the stand up to ten seconds to settle.
            for (float settle = 0f; !NjordHarbour.GroundIsSettled(stand) && settle < 10f; settle += 0.5f)
                yield return new WaitForSeconds(0.5f);

            NjordHarbour.SiteHere(stand, "auto");
        }
    }
}
