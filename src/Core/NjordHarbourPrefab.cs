/*
 * Clones the scene's Haldor prefab into a separate Trader and makes it findable as its own prefab.
 * Build copies Haldor under a hidden holder, renames it, empties its trade lists, swaps in new
 * dialogue, removes SnapToGround and tags it with NjordHarbourMark. Register then adds the copy to
 * ZNetScene.m_prefabs and writes it into the private m_namedPrefabs dictionary under the stable
 * hash of PrefabName. EnsureRegistered caches the copy in _clone, so it is built at most once
 * while it lives, but it re-registers it on each call. IsHarbourmaster recognises instances by the
 * marker component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Builds the Harbourmaster: a proper <see cref="Trader"/> made by cloning the game's own Haldor,
    /// renamed, given empty trade lists and his own lines, and registered with the scene under
    /// <see cref="PrefabName"/>.
    ///
    /// The clone is parented under a hidden, DontDestroyOnLoad holder that is never activated.
    /// </summary>
    public static class NjordHarbourPrefab
    {
        public const string PrefabName = "Njord_Harbourmaster";
        public const string SourcePrefab = "Haldor";

        private static GameObject _clone;
        private static GameObject _hidden;

        /// <summary>
        /// Computed on each access; it must equal the key Register writes, or hash lookups of
        /// spawned copies find nothing.
        /// </summary>
        public static int PrefabHash => PrefabName.GetStableHashCode();
        public static GameObject Prefab => _clone;

        /// <summary>Builds the clone once and registers it with the scene. Cheap and idempotent.</summary>
        public static void EnsureRegistered(ZNetScene scene)
        {
            if (scene == null) return;
            try
            {
                // A failed build leaves _clone null, so the next call tries again; a successful
                // one is reused, and Register still runs each time.
                if (_clone == null) _clone = Build(scene);
                if (_clone == null) return;
                Register(scene, _clone);
            }
            catch (Exception e)
            {
                // Failures in building or registering are logged and swallowed, so a scene hook
                // calling this is not interrupted.
                NjordDebug.Warn("[Harbour] Could not register the Harbourmaster: " + e.Message);
            }
        }

        private static GameObject Build(ZNetScene scene)
        {
            GameObject haldor = scene.GetPrefab(SourcePrefab);
            if (haldor == null)
            {
                // Not in this world's prefab list; the vendor stays unbuilt this session.
                NjordDebug.Warn("[Harbour] Haldor is not in this world's prefab list; the Harbourmaster cannot be built.");
                return null;
            }

            if (_hidden == null)
            {
                _hidden = new GameObject("NjordHarbourPrefabs");
                // The holder is inactive, so the clone made under it stays inactive and never
                // shows in the world. DontDestroyOnLoad keeps both across scene loads, which is
                // what lets the cached _clone be reused.
                _hidden.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hidden);
            }

            GameObject go = UnityEngine.Object.Instantiate(haldor, _hidden.transform);
            go.name = PrefabName;

            var trader = go.GetComponent<Trader>();
            if (trader == null)
            {
                NjordDebug.Warn("[Harbour] The cloned trader has no Trader component; abandoning the Harbourmaster.");
                // Removes the half-built copy so nothing stray stays under the holder.
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // VendorName is read once, at build time; a later config change does not rename the
            // cached clone.
            trader.m_name = VendorName;
            // The vendor starts with no stock and no use-items, and Haldor's conditional talk is
            // dropped.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();

            trader.m_randomGreets = new List<string>
            {
                "Fair winds. You'll be wanting a keel under you.",
                "Ah - another one washed up on my beach.",
                "Come in off the water, then.",
            };
            trader.m_randomGoodbye = new List<string>
            {
                "Mind the rocks.",
                "Njord keep your keel dry.",
                "Off with you, and don't sink her.",
            };
            trader.m_randomTalk = new List<string>
            {
                "Every Viking wants a longship. Most of them want a raft and won't say so.",
                "I've re-nailed more hulls than you've seen sunrises.",
                "A boat is a hole in the water. Mine are better holes.",
                "Name her before you sail her. She'll notice.",
            };
            trader.m_randomStartTrade = new List<string>
            {
                "Timber's timber. Show me yours.",
                "Let's see what you're carrying.",
            };
            trader.m_randomBuy = new List<string> { "She's yours. Treat her kindly." };
            trader.m_randomSell = new List<string> { "Aye." };
            trader.m_randomGiveItemNo = new List<string> { "I've no use for that." };
            trader.m_randomUseItemAlreadyRecieved = new List<string> { "You've had that from me already." };

            // Placement is NjordHarbourSite's job, not Haldor's own snap-to-ground.
            var s2g = go.GetComponent<SnapToGround>();
            // DestroyImmediate removes the component now, before the clone is registered, rather
            // than at frame end as Destroy would.
            if (s2g != null) UnityEngine.Object.DestroyImmediate(s2g);

            // Marks the clone as a Harbourmaster.
            if (go.GetComponent<NjordHarbourMark>() == null) go.AddComponent<NjordHarbourMark>();

            NjordDebug.Info("[Harbour] Harbourmaster prefab built from Haldor.");
            return go;
        }

        private static void Register(ZNetScene scene, GameObject clone)
        {
            // The Contains guard keeps repeated calls from adding the same prefab twice.
            if (!scene.m_prefabs.Contains(clone)) scene.m_prefabs.Add(clone);

            // A spawned object's prefab is found by HASH, through this dictionary.
            var f = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (f == null)
            {
                NjordDebug.Warn("[Harbour] ZNetScene.m_namedPrefabs is gone; the Harbourmaster cannot be looked up by hash.");
                return;
            }
            // The indexer overwrites any existing entry for the hash, where Add would throw on a
            // repeat. If the field holds some other type, nothing is written.
            if (f.GetValue(scene) is Dictionary<int, GameObject> named) named[PrefabHash] = clone;
        }

        public static string VendorName
        {
            get
            {
                var v = NjordConfig.Vendor_Name?.Value;
                // A null or empty configured name falls back to "Harbourmaster".
                return string.IsNullOrEmpty(v) ? "Harbourmaster" : v;
            }
        }

        public static bool IsHarbourmaster(Trader trader)
            => trader != null && trader.GetComponent<NjordHarbourMark>() != null;
    }
}
