/*
 * Counts boats per ship prefab and runs only while ZNet reports this peer as the server.
 * CensusLoop waits 30 seconds, then repeats Sweep until the world closes, and clears its running
 * flag when it exits. Sweep finds the ship prefabs and then calls Step on each one in turn. Step
 * advances the shared _sweepIndex cursor one call at a time until the game's iterator reports
 * done. The registered prefab name is used for the lookup, and its NjordAltetecExport.CleanPrefab
 * form as the key in the tally given to SetCensus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Njord.Core
{
    // The fleet census counts the boats in the world on the server. Each Ship
    // prefab gets its own iterative sweep (GetAllZDOsWithPrefabIterative, the
    // game's own), spread across frames so the frame-time budget holds. The
    // finished tally replaces the exported snapshot in one step.
    // The sweep runs every Altetec_CensusInterval seconds while the export is
    // enabled. It has its own coroutine, so no other Njord work waits behind it.
    public static class NjordBoatCensus
    {
        /// <summary>
        /// Cursor that GetAllZDOsWithPrefabIterative advances by ref. Sweep sets it to 0 before
        /// each prefab, so every prefab's walk starts from the beginning.
        /// </summary>
        private static int _sweepIndex;
        /// <summary>
        /// True while a CensusLoop is alive. A second start sees the flag and ends at once, so only
        /// one loop sweeps at a time.
        /// </summary>
        private static bool _running;

        // Lets a new census loop start in the next play session.
        public static void Reset()
        {
            _running = false;
            _sweepIndex = 0;
        }

        public static IEnumerator CensusLoop()
        {
            if (_running)
            {
                yield break;
            }
            _running = true;

            // Let the scene settle before the first sweep.
            yield return new WaitForSeconds(30f);

            // Checked every round, so the loop ends by itself once the world closes or the peer
            // stops being the server.
            while (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (NjordAltetecExport.IsEnabled)
                {
                    // Waiting on the inner coroutine keeps the interval from starting until the
                    // sweep has finished.
                    yield return Plugin.Instance.StartCoroutine(Sweep());
                }
                // A missing setting counts as 900 s. Any value is held between 60 s and one day,
                // so a setting of 10 waits 60 s.
                float interval = Mathf.Clamp(
                    NjordConfig.Altetec_CensusInterval != null
                        ? NjordConfig.Altetec_CensusInterval.Value : 900f,
                    60f, 86400f);
                yield return new WaitForSeconds(interval);
            }

            _running = false;
        }

        // One full pass: every Ship prefab's instances, each prefab sweep
        // spread across frames; the finished tally replaces the snapshot
        // in one assignment.
        private static IEnumerator Sweep()
        {
            if (ZDOMan.instance == null)
            {
                yield break;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                yield break;
            }

            List<string> prefabs = DiscoverShipPrefabs();
            // Discovery walks every prefab in one frame, so counting starts on the next frame.
            yield return null;
            if (prefabs.Count == 0)
            {
                NjordDebug.Warn("[Altetec] Census found no Ship prefabs in ZNetScene; skipping this sweep.");
                yield break;
            }

            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<ZDO> found = new List<ZDO>();
            float startedAt = Time.realtimeSinceStartup;

            for (int p = 0; p < prefabs.Count; p++)
            {
                found.Clear();
                _sweepIndex = 0;
                bool done = false;
                // Upper bound on steps for one prefab. A walk cut off here still has its partial
                // count recorded below.
                int guard = 0;
                while (!done)
                {
                    done = Step(prefabs[p], found);
                    if (++guard > 100000)
                    {
                        NjordDebug.Warn("[Altetec] Census sweep for " + prefabs[p]
                            + " did not terminate; abandoning it.");
                        break;
                    }
                    if (!done)
                    {
                        yield return null;
                    }
                }

                // A prefab with no boats gets no entry, so the tally holds only prefabs that have
                // at least one boat.
                if (found.Count > 0)
                {
                    string key = NjordAltetecExport.CleanPrefab(prefabs[p]);
                    counts[key] = (counts.TryGetValue(key, out int had) ? had : 0) + found.Count;
                }
                yield return null;
            }

            NjordAltetecExport.SetCensus(counts);
            float elapsed = Time.realtimeSinceStartup - startedAt;
            int total = 0;
            foreach (KeyValuePair<string, int> kv in counts)
            {
                total += kv.Value;
            }
            NjordDebug.Info(string.Format(
                "[Altetec] Census: {0} boat(s) across {1} prefab(s) in {2:0.0}s.",
                total, counts.Count, elapsed));
        }

        // One step of the sweep. It adds the prefab's instances found so far
        // to the list and reports whether the iterator is done.
        private static bool Step(string prefab, List<ZDO> into)
        {
            try
            {
                // With no ZDOMan, the walk is reported done, so the sweep moves to the next prefab
                // instead of waiting forever.
                return ZDOMan.instance == null
                    ? true
                    : ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref _sweepIndex);
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Altetec] Census step failed for " + prefab + ": " + ex.Message);
                // A failed step also counts as done, which ends this prefab's walk with the boats
                // found so far.
                return true;
            }
        }

        // The ships are the prefabs with a Ship component. Finding them here
        // keeps a new hull in the census without an edit to a prefab list.
        private static List<string> DiscoverShipPrefabs()
        {
            List<string> prefabs = new List<string>();
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    return prefabs;
                }
                foreach (string name in scene.GetPrefabNames())
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab != null && prefab.GetComponent<Ship>() != null)
                    {
                        // Kept under the registered name, which Sweep hands to the iterator; the
                        // tally key is its cleaned form.
                        prefabs.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                NjordDebug.Warn("[Altetec] Ship prefab discovery failed: " + ex.Message);
            }
            return prefabs;
        }
    }
}
