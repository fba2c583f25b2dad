/*
 * Moves tamed creatures to a world pose. When another peer owns a creature's ZDO, it takes
 * ownership for a short hold before handing it back. Move writes the pose directly when the local
 * peer owns the ZDO; otherwise it claims ownership, bumps the data revision, writes the held pose
 * and records a Hold. Update, called with the current time, re-pins each held creature to its ship
 * and releases expired holds to a peer chosen by ResolveHandBackTarget. While holds exist,
 * AllowSetOwner, which the SetOwner patch consults, refuses outside ownership changes on held
 * ZDOs, and the _releasing flag lets Update's own hand-back through.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Holds a tamed creature still while its ship settles.
    ///
    /// A creature whose ZDO belongs to another peer is taken over for a
    /// short while, kept at its place relative to the ship, and then handed
    /// back to a peer that has it in its active area.
    /// </summary>
    public static class NjordTameHold
    {
        // How long a taken-over creature is held before it is handed back.
        public const float HandBackDelay = 0.75f;

        // Added to the data revision on takeover so the held pose wins over
        // what the previous owner last wrote.
        public const uint RevisionJump = 4096u;

        // Far enough below uint.MaxValue that adding RevisionJump cannot wrap.
        private const uint RevisionCeiling = 4293967295u;

        /// <summary>
        /// Per creature, a Hold records who owned it before, when it is due back, and its pose
        /// relative to a ship, or ZDOID.None when there was no ship.
        /// </summary>
        sealed class Hold
        {
            public long PreviousOwner;
            public float Due;
            public Vector3 LocalPos;
            public Quaternion LocalRot = Quaternion.identity;
            public ZDOID Ship = ZDOID.None;
            public bool ParentSync;
        }

        /// <summary>
        /// Active holds keyed by creature ZDO id. _due is a scratch list that Update reuses so the
        /// dictionary is never changed while it is being enumerated.
        /// </summary>
        static readonly Dictionary<ZDOID, Hold> _holds = new Dictionary<ZDOID, Hold>();
        static readonly List<ZDOID> _due = new List<ZDOID>();
        /// <summary>
        /// Parent-sync flag per prefab hash, with false results cached as well; it is emptied by
        /// Clear.
        /// </summary>
        static readonly Dictionary<int, bool> _parentSyncByPrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Both refs are resolved once through SafeRef. Either may be null, and MoveLocalInstance
        /// then skips it.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> LastGroundBody = SafeRef("m_lastGroundBody");
        static readonly AccessTools.FieldRef<Character, Rigidbody> LastAttachBody = SafeRef("m_lastAttachBody");

        // Private fields are resolved once; a missing field yields null
        // instead of a fault on every move.
        static AccessTools.FieldRef<Character, Rigidbody> SafeRef(string field)
        {
            try { return AccessTools.FieldRefAccess<Character, Rigidbody>(field); }
            catch { return null; }
        }

        public static int Count { get { return _holds.Count; } }

        public static bool IsHeld(ZDOID id) { return _holds.ContainsKey(id); }

        public static void Clear()
        {
            _holds.Clear();
            _due.Clear();
            _parentSyncByPrefab.Clear();
            _releasing = false;
        }

        /// <summary>
        /// Owner-safe move to a world pose, then a hold if the ZDO is not
        /// ours to write.
        /// </summary>
        public static bool Move(ZDO zdo, Vector3 world, Quaternion worldRot, ZDO ship, Vector3 localPos, Quaternion localRot)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) return false;
            // A creature that is already held is refused rather than moved twice, and the caller
            // sees false.
            if (_holds.ContainsKey(zdo.m_uid)) return false;

            var parentSync = HasParentSync(zdo.GetPrefab());

            // An owned ZDO is written directly and no hold is created.
            if (zdo.IsOwner())
            {
                MoveLocalInstance(zdo, world, worldRot);
                zdo.SetPosition(world);
                zdo.SetRotation(worldRot);
                WriteStayPoint(zdo, world);
                return true;
            }

            var held = new Hold
            {
                PreviousOwner = zdo.GetOwner(),
                Due = Time.time + HandBackDelay,
                Ship = ship != null ? ship.m_uid : ZDOID.None,
                LocalPos = localPos,
                LocalRot = localRot,
                ParentSync = parentSync
            };

            // Claiming ownership passes AllowSetOwner because the uid is this session's own.
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Revisions at or above RevisionCeiling are left as they are, and the warning is
            // logged once, since _warnedCeiling is never reset.
            if (zdo.DataRevision < RevisionCeiling) zdo.DataRevision += RevisionJump;
            else if (!_warnedCeiling)
            {
                _warnedCeiling = true;
                NjordDebug.Warn(string.Format("[Tames] ZDO {0} has DataRevision {1}, too close to the uint ceiling to jump; this move may lose the race against its owner.", zdo.m_uid, zdo.DataRevision));
            }
            // Passing first=true also clears the body velocities and sets up the ship connection.
            WriteHeld(zdo, held, world, worldRot, ship, true);
            WriteStayPoint(zdo, world);

            // The hold is registered only after the writes, so Update starts tracking it from the
            // held pose.
            _holds[zdo.m_uid] = held;
            return true;
        }

        public static void Update(float now)
        {
            if (_holds.Count == 0) return;
            var zdos = ZDOMan.instance;
            // Without ZDOMan no hold can be resolved, so all of them are dropped without a
            // hand-back.
            if (zdos == null) { _holds.Clear(); return; }

            _due.Clear();

            foreach (var kv in _holds)
            {
                var held = kv.Value;
                var zdo = zdos.GetZDO(kv.Key);
                // A held ZDO that has vanished, or whose ownership was lost, is queued for
                // removal. The release loop then skips it because it is no longer ours.
                if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) { _due.Add(kv.Key); continue; }

                ZDO ship = null;
                if (!held.Ship.IsNone())
                {
                    ship = zdos.GetZDO(held.Ship);
                    if (ship != null && ship.IsValid())
                    {
                        var rot = ship.GetRotation();
                        var world = ship.GetPosition() + rot * held.LocalPos;
                        // The creature is rewritten only when it has drifted more than 0.05 units
                        // (the square root of 0.0025) from its ship-relative pose. Each rewrite
                        // zeroes its velocity again.
                        if ((zdo.GetPosition() - world).sqrMagnitude > 0.0025f)
                            WriteHeld(zdo, held, world, rot * held.LocalRot, ship, false);
                    }
                }

                // Due was set from Time.time in Move, so the now passed in must come from the same
                // clock.
                if (held.Due <= now) _due.Add(kv.Key);
            }

            foreach (var id in _due)
            {
                Hold held;
                if (!_holds.TryGetValue(id, out held)) continue;
                // The hold is removed before SetOwner, so it no longer blocks ownership changes on
                // this id.
                _holds.Remove(id);

                var zdo = zdos.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) continue;

                // A target of 0 comes back when no ready peer has the position inside its active
                // area.
                var target = ResolveHandBackTarget(held.PreviousOwner, zdo.GetPosition());
                // _releasing lets this SetOwner pass the patch, and the finally block clears it
                // even if SetOwner throws.
                _releasing = true;
                try { zdo.SetOwner(target); }
                finally { _releasing = false; }
            }
        }

        static void WriteHeld(ZDO zdo, Hold held, Vector3 world, Quaternion worldRot, ZDO ship, bool first)
        {
            zdo.SetPosition(world);
            zdo.SetRotation(worldRot);
            // Velocity is zeroed on every write, the body velocities only on the first.
            zdo.Set(ZDOVars.s_velHash, Vector3.zero);

            if (!first) return;

            zdo.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            zdo.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);

            if (!held.ParentSync) return;

            // With a ship, the creature is tied to it by a sync-transform connection and its
            // relative pose. Without one, any such connection is cleared.
            if (ship != null)
            {
                zdo.SetConnection(ZDOExtraData.ConnectionType.SyncTransform, ship.m_uid);
                zdo.Set(ZDOVars.s_attachJointHash, "");
                zdo.Set(ZDOVars.s_relPosHash, held.LocalPos);
                zdo.Set(ZDOVars.s_relRotHash, held.LocalRot);
                zdo.Set(ZDOVars.s_velRelHash, Vector3.zero);
            }
            else
            {
                zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
                zdo.Set(ZDOVars.s_attachJointHash, "");
            }
        }

        // A patrolling creature returns to its patrol point, so the point
        // moves with the creature.
        static void WriteStayPoint(ZDO zdo, Vector3 world)
        {
            if (!zdo.GetBool(ZDOVars.s_patrol, false)) return;
            zdo.Set(ZDOVars.s_patrolPoint, world);
        }

        static bool HasParentSync(int prefabHash)
        {
            bool cached;
            if (_parentSyncByPrefab.TryGetValue(prefabHash, out cached)) return cached;

            var result = false;
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                var sync = prefab != null ? prefab.GetComponent<ZSyncTransform>() : null;
                // True only when the prefab's ZSyncTransform has character parent sync set. Lookup
                // failures count as false and are cached the same way.
                result = sync != null && sync.m_characterParentSync;
            }
            catch { /* a missing sync component means no parent sync either way */ }

            _parentSyncByPrefab[prefabHash] = result;
            return result;
        }

        // The previous owner gets the creature back if it is ready and has
        // it in its active area; otherwise the nearest ready peer that does,
        // or nobody.
        static long ResolveHandBackTarget(long previous, Vector3 position)
        {
            var net = ZNet.instance;
            if (net == null) return 0;

            var peers = net.GetPeers();

            // The previous owner is preferred. Once its peer is found the search stops, whether or
            // not it qualifies.
            if (previous != 0)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    var peer = peers[i];
                    if (peer == null || peer.m_uid != previous) continue;
                    if (peer.IsReady() && ZNetScene.InActiveArea(position, peer.GetRefPos())) return previous;
                    break;
                }
            }

            long best = 0;
            var bestSqr = float.MaxValue;
            // Otherwise the creature goes to the ready peer whose reference position is nearest,
            // among those that have the creature in their active area.
            for (int i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (peer == null || !peer.IsReady()) continue;
                var refPos = peer.GetRefPos();
                if (!ZNetScene.InActiveArea(position, refPos)) continue;
                var sqr = (refPos - position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = peer.m_uid; }
            }
            return best;
        }

        // Moves the spawned instance, if there is one, and forgets the
        // bodies the character last stood on or was attached to.
        internal static void MoveLocalInstance(ZDO zdo, Vector3 target, Quaternion rot)
        {
            var scene = ZNetScene.instance;
            var go = scene != null ? scene.FindInstance(zdo.m_uid) : null;
            if (go == null) return;

            var character = go.GetComponent<Character>();
            if (character != null)
            {
                try
                {
                    // Each ref is used only if it resolved.
                    if (LastGroundBody != null) LastGroundBody(character) = null;
                    if (LastAttachBody != null) LastAttachBody(character) = null;
                }
                catch { /* private-field renames must not cost the tame */ }
            }

            var body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                // a kinematic body has no velocity to clear
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                body.position = target;
                body.rotation = rot;
            }
            go.transform.position = target;
            go.transform.rotation = rot;
            // SyncTransforms pushes the new body and transform pose to physics immediately instead
            // of waiting for the next simulation step.
            Physics.SyncTransforms();
        }

        static bool _releasing;
        static bool _warnedCeiling;

        internal static bool AllowSetOwner(ZDO zdo, long uid)
        {
            // Every change is allowed when nothing is held, during a release, without ZDOMan, or
            // when this session is taking ownership; otherwise only changes on held ZDOs are
            // refused.
            if (_holds.Count == 0 || _releasing || ZDOMan.instance == null) return true;
            if (uid == ZDOMan.GetSessionID()) return true;
            return !_holds.ContainsKey(zdo.m_uid);
        }
    }
}
