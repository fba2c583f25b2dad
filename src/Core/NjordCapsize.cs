/*
 * Tick runs on the server every frame but does its work every half second. It scans the ZDOs
 * around each ready peer and the host's own player, and Judge keeps one Watch per capsized hull,
 * keyed by ZDOID. The first sighting opens the watch and broadcasts news. Once the hull has been
 * down for the configured panic time, Order sends RpcRight to her owner, or rights her directly
 * when the server owns her. The owner's RPC_RightShip goes through TryRight and Right, which write
 * the new pose into the ZDO. RegisterRpc must run before either RPC can be received.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    // A ship rolled past her side is a hull no one can board or sail.
    //
    // The server watches the hulls around the players. A hull that stays on
    // her side for the warning time is ordered to right herself. The order is
    // repeated while she stays down, since a first order can be lost. The
    // hull's owner does the righting; the server rights only the hulls it owns
    // itself, and a hull with no owner waits.
    //
    // Righting straightens the body and aligns the ship with her heading. It
    // stops her sail and lifts her a little above where she lay, so the new
    // rotation cannot push her into the sea.
    public static class NjordCapsize
    {
        /// <summary>
        /// Sender and receiver look both RPCs up by these names, so all peers must agree on them.
        /// </summary>
        public const string RpcRight = "Njord_RightShip";
        public const string RpcNews = "Njord_CapsizeNews";

        // A hull whose up axis has a height below CapsizedUpY is capsized; one
        // at UprightUpY or above is upright. The gap between is the
        // hysteresis: a hull rocking in a short chop does not flip the check
        // back and forth.
        public const float CapsizedUpY = 0.15f;
        /// <summary>
        /// up is the cosine of the tilt from vertical. A hull rolled past about 81° reads below
        /// 0.15, and she must come back within 60° to read 0.5 or more.
        /// </summary>
        public const float UprightUpY = 0.5f;

        // How often the watch and the near-player scan run.
        private const float ScanInterval = 0.5f;

        // How long between repeated orders to right a hull that stays down.
        private const float ResendInterval = 3f;

        // How far from a player hulls are watched.
        private const float ScanRadius = 160f;

        // How close a player must be to see the capsize news.
        private const float NewsRadius = 30f;

        // How far a hull is raised when she is righted.
        private const float LiftMetres = 0.75f;

        /// <summary>
        /// The news kinds travel as plain ints in RpcNews. RPC_News shows nothing for any other
        /// value.
        /// </summary>
        private const int NewsOver = 0;
        private const int NewsRighted = 1;

        private static ZNetScene _scene;
        private static float _timer;
        private static bool _rpcRegistered;
        private static bool _tickFailedOnce;

        /// <summary>
        /// One entry per hull judged capsized and not yet back upright.
        /// </summary>
        private static readonly Dictionary<ZDOID, Watch> _watch = new Dictionary<ZDOID, Watch>();
        /// <summary>
        /// Hulls found down or in the gap during the current scan. The set stops a hull from being
        /// judged twice when players overlap, and it decides which watches survive the scan.
        /// </summary>
        private static readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
        /// <summary>
        /// Holds the ids to remove, because entries cannot be removed from _watch while its keys
        /// are being enumerated.
        /// </summary>
        private static readonly List<ZDOID> _drop = new List<ZDOID>();
        private static readonly List<ZDO> _scratch = new List<ZDO>();
        /// <summary>
        /// Stable name hashes of the ship prefabs, compared with ZDO.GetPrefab().
        /// </summary>
        private static readonly HashSet<int> _hulls = new HashSet<int>();
        /// <summary>
        /// May be null; Right then skips stopping the sail.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Ship), "m_speed");

        private sealed class Watch
        {
            /// <summary>
            /// Time.time when the hull was first seen down; the panic delay and the logged duration
            /// both count from it.
            /// </summary>
            public float Since;
            /// <summary>
            /// True once an order has been sent. This decides whether recovery is announced with
            /// news or only logged.
            /// </summary>
            public bool Ordered;
            public Vector3 LastPos;
            /// <summary>
            /// Starts far in the past so the first order is not held back by ResendInterval.
            /// </summary>
            public float LastOrder = -999f;
        }

        public static void RegisterRpc()
        {
            // Registering twice on the same ZRoutedRpc is prevented by the flag. Shutdown clears
            // it so a new world's instance registers again.
            if (_rpcRegistered || ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID>(RpcRight, RPC_RightShip);
                ZRoutedRpc.instance.Register<ZDOID, Vector3, int>(RpcNews, RPC_News);
                _rpcRegistered = true;
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Capsize] Could not register the capsize RPCs: " + ex.Message);
            }
        }

        // Ends a session, so the next world starts with no watches and
        // registers its RPCs again.
        public static void Shutdown()
        {
            _rpcRegistered = false;
            _scene = null;
            _hulls.Clear();
            _watch.Clear();
            _seen.Clear();
            _drop.Clear();
            _scratch.Clear();
            _timer = 0f;
            _tickFailedOnce = false;
        }

        public static void Tick(float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // A missing setting reads as off.
            if (NjordConfig.Capsize_AutoRight == null || !NjordConfig.Capsize_AutoRight.Value)
            {
                // Toggled off mid-run: a watch held now would go stale and
                // re-fire on the first scan after a re-enable.
                if (_watch.Count > 0)
                {
                    _watch.Clear();
                }
                return;
            }

            _timer += dt;
            if (_timer < ScanInterval)
            {
                return;
            }
            // Set to 0 rather than reduced by the interval, so time left over past 0.5 s is
            // dropped.
            _timer = 0f;

            try
            {
                // A new scene rebuilds the hull list and clears every watch.
                if (_scene != ZNetScene.instance)
                {
                    BuildHullList(ZNetScene.instance);
                }
                if (_hulls.Count == 0)
                {
                    return;
                }
                Scan();
                // A successful scan re-arms the warning, so the next failure after it is logged
                // again.
                _tickFailedOnce = false;
            }
            catch (Exception ex)
            {
                // Only the first of a run of failures is logged.
                if (!_tickFailedOnce)
                {
                    NjordDebug.Warn("[Capsize] The capsize watch failed: " + ex.Message);
                }
                _tickFailedOnce = true;
            }
        }

        // The ships are the prefabs with a Ship component, discovered here the
        // way the census finds them, so a new hull never needs an edit to a
        // prefab list.
        private static void BuildHullList(ZNetScene scene)
        {
            _scene = scene;
            _hulls.Clear();
            // ZDOIDs from the scene just left have no meaning in the new one.
            _watch.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<Ship>() != null)
                {
                    _hulls.Add(prefab.name.GetStableHashCode());
                }
            }
            NjordDebug.Debug(string.Format("[Capsize] Watching {0} hull type(s).", _hulls.Count));
        }

        private static void Scan()
        {
            float now = Time.time;
            // A missing setting counts as 3.5 s; any value is held between 1 and 30 s.
            float panic = Mathf.Clamp(
                NjordConfig.Capsize_PanicSeconds != null ? NjordConfig.Capsize_PanicSeconds.Value : 3.5f,
                1f, 30f);
            _seen.Clear();

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    ScanNear(peer.GetRefPos(), now, panic);
                }
            }
            // The host's own character is not among the peers, so it is scanned separately.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                ScanNear(Player.m_localPlayer.transform.position, now, panic);
            }

            // A watched hull the scan no longer sees has sunk, been removed or
            // left the players' reach. Its watch goes too, so a hull seen again
            // later does not start mid-warning from the old clock.
            _drop.Clear();
            foreach (ZDOID id in _watch.Keys)
            {
                if (!_seen.Contains(id))
                {
                    _drop.Add(id);
                }
            }
            foreach (ZDOID id in _drop)
            {
                _watch.Remove(id);
            }
            _drop.Clear();
        }

        private static void ScanNear(Vector3 centre, float now, float panic)
        {
            _scratch.Clear();
            // 160 / 64 = 2.5, which rounds up to 3 sectors around the centre.
            int zoneRange = Mathf.Max(1, Mathf.CeilToInt(ScanRadius / 64f));
            // FindSectorObjects yields the ZDOs themselves, so a hull with no
            // loaded instance is found too.
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(centre),
                new SimulationDistance(zoneRange, 0, true),
                _scratch, null);

            // 160 m squared is 25600.
            float scanSq = ScanRadius * ScanRadius;
            for (int i = 0; i < _scratch.Count; i++)
            {
                ZDO zdo = _scratch[i];
                if (zdo == null || !zdo.IsValid() || !_hulls.Contains(zdo.GetPrefab()))
                {
                    continue;
                }
                if ((zdo.GetPosition() - centre).sqrMagnitude > scanSq)
                {
                    continue;
                }
                // Already judged this scan through another player's area.
                if (_seen.Contains(zdo.m_uid))
                {
                    continue;
                }
                Judge(zdo, now, panic);
            }
            _scratch.Clear();
        }

        // A hull under CapsizedUpY is on her side. When she is back at
        // UprightUpY her watch ends, with news if she was ordered upright.
        // A hull never judged down is left be.
        private static void Judge(ZDO zdo, float now, float panic)
        {
            ZDOID id = zdo.m_uid;
            // The world height of the hull's up axis: 1 when level, 0 on her side, -1 keel up.
            float up = (zdo.GetRotation() * Vector3.up).y;
            Watch watch;
            _watch.TryGetValue(id, out watch);

            if (up < CapsizedUpY)
            {
                // Marking her seen keeps her watch through this scan's clean-up.
                _seen.Add(id);
                if (watch == null)
                {
                    watch = new Watch { Since = now, LastPos = zdo.GetPosition() };
                    _watch[id] = watch;
                    NjordDebug.Log(string.Format(
                        "[Capsize] A hull at {0:F0} has capsized (up {1:0.00}); righting her in {2:0.0} s.",
                        zdo.GetPosition(), up, panic));
                    // The first sighting only opens the watch and sends news; no order goes out
                    // until the panic time has passed.
                    Broadcast(id, zdo.GetPosition(), NewsOver);
                    return;
                }
                watch.LastPos = zdo.GetPosition();
                // With panic 3.5 and a hull first seen at 10 s, scans every 0.5 s send the first
                // order at 13.5 s. Repeats follow at 16.5 s, 19.5 s and so on while she stays
                // down.
                if (now - watch.Since >= panic && now - watch.LastOrder >= ResendInterval)
                {
                    watch.LastOrder = now;
                    // Set even when Order finds no owner and sends nothing, so a hull that rights
                    // herself afterwards still gets the righted news.
                    watch.Ordered = true;
                    Order(zdo);
                }
                return;
            }

            // An upright hull with no watch was never judged down, so nothing is done.
            if (watch == null)
            {
                return;
            }
            // Between the two is the gap either way - keep watching.
            if (up < UprightUpY)
            {
                _seen.Add(id);
                return;
            }
            if (watch.Ordered)
            {
                NjordDebug.Log(string.Format(
                    "[Capsize] The hull at {0:F0} is upright again after {1:0.0} s.",
                    zdo.GetPosition(), now - watch.Since));
                Broadcast(id, zdo.GetPosition(), NewsRighted);
            }
            else
            {
                NjordDebug.Debug(string.Format(
                    "[Capsize] The hull at {0:F0} came upright by herself.", zdo.GetPosition()));
            }
            // Once she is back at UprightUpY, the watch ends, so a later capsize starts a fresh
            // clock.
            _watch.Remove(id);
        }

        // Tells the hull's owner, or rights her here when the server is the
        // owner. A hull nobody owns is not righted; the order waits.
        private static void Order(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            // LastOrder is already set by Judge, so an ownerless hull is tried again
            // ResendInterval seconds later.
            if (owner == 0L)
            {
                NjordDebug.Debug(string.Format(
                    "[Capsize] Nobody simulates the hull at {0:F0}; the order waits.", zdo.GetPosition()));
                return;
            }
            if (owner == ZDOMan.GetSessionID())
            {
                // The server owns this hull, so it rights her in place without an RPC.
                TryRight(zdo.m_uid, "server's own hull");
                return;
            }
            // Routed to the owner alone; only that peer can move the hull's body.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcRight, zdo.m_uid);
            NjordDebug.Debug(string.Format(
                "[Capsize] Ordered owner {0} to right the hull at {1:F0}.", owner, zdo.GetPosition()));
        }

        // The news goes to everybody; each client decides whether it is near
        // enough to show it.
        private static void Broadcast(ZDOID id, Vector3 pos, int kind)
        {
            try
            {
                // Sent to every peer, the host included, and each receiver applies the NewsRadius
                // check itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcNews, id, pos, kind);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Capsize] Could not send the capsize news: " + ex.Message);
            }
        }

        // Only the server's word is acted on.
        internal static bool FromServer(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            if (ZNet.instance.IsServer())
            {
                // On the host, the news it broadcasts reaches itself with its own session id as
                // the sender.
                return sender == ZDOMan.GetSessionID();
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            // A client accepts only the server peer's uid as sender; any other sender returns
            // false.
            return peer != null && sender == peer.m_uid;
        }

        private static void RPC_RightShip(long sender, ZDOID id)
        {
            try
            {
                if (!FromServer(sender))
                {
                    NjordDebug.Debug(string.Format("[Capsize] Ignored a right order for {0} from {1}: not the server.", id, sender));
                    return;
                }
                TryRight(id, "server's order");
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Capsize] A right order could not be carried out: " + ex.Message);
            }
        }

        // Rights the hull only where it is loaded and owned here, and only
        // while it is still capsized.
        private static bool TryRight(ZDOID id, string via)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return false;
            }
            // A hull whose ZDO has gone, because she sank or was removed, is skipped.
            if (ZDOMan.instance.GetZDO(id) == null)
            {
                return false;
            }
            // Only a hull loaded on this peer has a GameObject. An unloaded one has none, so she
            // is not righted here.
            GameObject go = ZNetScene.instance.FindInstance(id);
            Ship ship = go != null ? go.GetComponent<Ship>() : null;
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            Rigidbody body = go != null ? go.GetComponent<Rigidbody>() : null;
            if (ship == null || nview == null || body == null || !nview.IsValid())
            {
                NjordDebug.Debug(string.Format("[Capsize] No hull instance for {0} here ({1}).", id, via));
                return false;
            }
            if (!nview.IsOwner())
            {
                NjordDebug.Debug(string.Format(
                    "[Capsize] Not the owner of {0} ({1}); the server will re-send to the owner.", id, via));
                return false;
            }
            Transform t = ship.transform;
            // Rechecked here with the same threshold. A repeated order that arrives after she is
            // already up is ignored instead of moving her again.
            if (t.up.y >= CapsizedUpY)
            {
                NjordDebug.Debug(string.Format(
                    "[Capsize] {0} is not capsized here (up {1:0.00}); order ignored ({2}).", id, t.up.y, via));
                return false;
            }
            Right(ship, body, nview);
            NjordDebug.Log(string.Format(
                "[Capsize] Righted the hull at {0:F0} ({1}).", t.position, via));
            return true;
        }

        // Straightens the hull, lifts her, stops her motion and her sail, and
        // stores the new position and rotation in her ZDO.
        private static void Right(Ship ship, Rigidbody body, ZNetView nview)
        {
            Transform t = ship.transform;

            // The new heading is the hull's forward axis projected onto the
            // water. When the forward axis points straight up or down, the
            // heading is worked out from the right axis, and failing that it
            // is world forward.
            Vector3 f = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            // A horizontal part shorter than 0.1 means forward lies within about 6° of vertical.
            // That is too short to give a steady heading.
            if (f.sqrMagnitude < 0.01f)
            {
                Vector3 r = Vector3.ProjectOnPlane(t.right, Vector3.up);
                // For example, a right axis pointing along world x gives Cross((1,0,0), up) =
                // (0,0,1), a heading along world z.
                f = r.sqrMagnitude > 0.01f
                    ? Vector3.Cross(r.normalized, Vector3.up)
                    : Vector3.forward;
            }
            // Looking along a horizontal heading with world up leaves no roll and no pitch.
            Quaternion upright = Quaternion.LookRotation(f.normalized, Vector3.up);
            Vector3 pos = body.position + Vector3.up * LiftMetres;

            // Zeroing both velocities keeps her from carrying her old roll into the new pose.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // Both the body and the transform get the pose, and SyncTransforms pushes it to
            // physics before the next step.
            body.position = pos;
            body.rotation = upright;
            t.SetPositionAndRotation(pos, upright);
            Physics.SyncTransforms();

            try
            {
                SpeedField?.SetValue(ship, Ship.Speed.Stop);
            }
            catch
            {
                // The sail simply keeps its former speed.
            }

            // Writing the pose into the ZDO carries the righted position to the other peers.
            ZDO zdo = nview.GetZDO();
            if (zdo != null)
            {
                zdo.SetPosition(pos);
                zdo.SetRotation(upright);
            }
        }

        // Heard by every client; only a player near the hull is shown the
        // message.
        private static void RPC_News(long sender, ZDOID id, Vector3 pos, int kind)
        {
            try
            {
                if (!FromServer(sender))
                {
                    return;
                }
                Player local = Player.m_localPlayer;
                // A peer with no local player, such as a dedicated server, shows nothing.
                if (local == null)
                {
                    return;
                }
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                // The loaded hull's position is preferred; the position sent with the news is used
                // when she is not loaded here.
                Vector3 at = go != null ? go.transform.position : pos;
                // Within 30 m, compared as a squared distance of 900.
                if ((local.transform.position - at).sqrMagnitude > NewsRadius * NewsRadius)
                {
                    return;
                }
                if (kind == NewsOver)
                {
                    local.Message(MessageHud.MessageType.Center, NjordText.L("njord_capsize_over"));
                }
                else if (kind == NewsRighted)
                {
                    local.Message(MessageHud.MessageType.Center, NjordText.L("njord_capsize_righted"));
                    try
                    {
                        // The burst appears 2 m above the hull.
                        NjordRuneVFX.SpawnBurst(at + Vector3.up * 2f, NjordRuntimeConfig.Instance.VFX_Color, 16);
                    }
                    catch
                    {
                        // The message stands alone if the burst fails.
                    }
                }
            }
            catch (Exception ex)
            {
                NjordDebug.Debug("[Capsize] The capsize news could not be shown: " + ex.Message);
            }
        }
    }
}
