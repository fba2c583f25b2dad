using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Njord.Core
{
/// <summary>
/// Periodic server-side census of every Ship in the world, counted per prefab
/// from the ZDO manager and handed to NjordAltetecExport.
///
/// The enumeration is stepped over frames, yielding between steps.
/// </summary>
public static class NjordBoatCensus
{
    static int _sweepIndex;
    static bool _running;

    public static void Reset()
    {
        _running = false;
        _sweepIndex = 0;
    }

    public static IEnumerator CensusLoop()
    {
        // A second start while a loop is live exits at once, so only one census loop runs at a
        // time.
        if (_running) yield break;
        _running = true;
        yield return new WaitForSeconds(30f);
        while (ZNet.instance != null && ZNet.instance.IsServer())
        {
            if (NjordAltetecExport.IsEnabled)
            {
                // Waits for the whole sweep to finish before the interval timer starts.
                yield return Plugin.Instance.StartCoroutine(Sweep());
            }
            float interval = NjordConfig.Altetec_CensusInterval != null
                ? NjordConfig.Altetec_CensusInterval.Value
                : 900f;
            // Clamped to between one minute and one day, so a config of 0 still waits 60 seconds.
            yield return new WaitForSeconds(Mathf.Clamp(interval, 60f, 86400f));
        }
        // Cleared on leaving the loop so a later start can run; Reset also clears it when the
        // coroutine is stopped from outside.
        _running = false;
    }

    static IEnumerator Sweep()
    {
        if (ZDOMan.instance == null) yield break;
        var scene = ZNetScene.instance;
        if (scene == null) yield break;

        var prefabs = DiscoverShipPrefabs();
        yield return null;
        if (prefabs.Count == 0)
        {
            NjordDebug.Warn("[Altetec] Census found no Ship prefabs in ZNetScene; skipping this sweep.");
            yield break;
        }

        var counts = new Dictionary<string, int>();
        var found = new List<ZDO>();
        // Real time, so the logged duration covers all frames the sweep yielded across.
        float startedAt = Time.realtimeSinceStartup;

        foreach (var prefab in prefabs)
        {
            found.Clear();
            // The enumeration cursor is shared across prefabs, so it must restart at zero for each
            // one or the next prefab would resume mid-scan.
            _sweepIndex = 0;
            bool done = false;
            int guard = 0;
            while (!done)
            {
                done = Step(prefab, found);
                // guard bounds a wedged enumerator.
                if (++guard > 100000) { NjordDebug.Warn("[Altetec] Census sweep for " + prefab + " did not terminate; abandoning it."); break; }
                if (!done) yield return null;
            }
            // Prefabs with no boats are left out of the map, not stored as zero.
            string key = NjordAltetecExport.CleanPrefab(prefab);
            if (found.Count > 0) counts[key] = (counts.TryGetValue(key, out int had) ? had : 0) + found.Count;
            yield return null;
        }

        NjordAltetecExport.SetCensus(counts);

        float wallSeconds = Time.realtimeSinceStartup - startedAt;
        var total = 0;
        foreach (var kv in counts) total += kv.Value;
        NjordDebug.Info($"[Altetec] Census: {total} boat(s) across {counts.Count} prefab(s) in {wallSeconds:0.0}s.");
    }

    /// <summary>
    /// One budgeted step of the iterative ZDO enumeration for a prefab.
    /// Returns true when the enumeration is finished or failed.
    /// </summary>
    static bool Step(string prefab, List<ZDO> into)
    {
        try
        {
            if (ZDOMan.instance == null) return true;
            return ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref _sweepIndex);
        }
        catch (Exception ex)
        {
            NjordDebug.Warn("[Altetec] Census step failed for " + prefab + ": " + ex.Message);
            // Returning true ends this prefab's enumeration, so one failure drops only that
            // prefab's partial count rather than retrying forever.
            return true;
        }
    }

    /// <summary>
    /// Names of the registered prefabs that carry a Ship component, as registered;
    /// Sweep keys their counts by NjordAltetecExport.CleanPrefab.
    /// </summary>
    static List<string> DiscoverShipPrefabs()
    {
        var result = new List<string>();
        try
        {
            var scene = ZNetScene.instance;
            if (scene == null) return result;
            foreach (var raw in scene.GetPrefabNames())
            {
                if (string.IsNullOrEmpty(raw)) continue;
                var go = scene.GetPrefab(raw);
                if (go == null || go.GetComponent<Ship>() == null) continue;
                // Several raw names may clean to the same string; Sweep adds their counts together.
                result.Add(raw);
            }
        }
        catch (Exception ex)
        {
            NjordDebug.Warn("[Altetec] Ship prefab discovery failed: " + ex.Message);
        }
        return result;
    }
}
}
