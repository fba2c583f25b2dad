/*
 * Keeps an in-memory roster of sailors keyed by player id, fed by three submit methods, and turns
 * it into three JSON exports plus a tab-separated state file. Each submit method checks IsEnabled
 * and cleans its input. It then gets or creates the sailor through GetOrCreate, updates counters
 * and sets the dirty flag. Write emits every export in ascending id order, saves state last and
 * clears the flag only if every step succeeded. LoadState runs once until Reset and assigns each
 * restored sailor over any row already held for that id, so it belongs before the first
 * submission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Njord.Core
{
    /// <summary>
    /// The sailor roster behind AlteTec's "Sailors" tab: sailing distance, helm time, the best
    /// speed in each kind of boat, boats wrecked, and boats christened.
    ///
    /// Three exports share one module, because they read the same roster:
    ///   altetec_sailors.json       the league table
    ///   altetec_wrecks.json        wrecked and christened boats, plus a totals block
    ///   altetec_hull_bests.json    personal bests per sailor and hull
    ///
    /// The state file njord_sailors.tsv persists the roster between restarts.
    /// </summary>
    public static class NjordSailorStats
    {
        public const string SailorsBaseName = "altetec_sailors";
        public const string WrecksBaseName = "altetec_wrecks";
        public const string HullsBaseName = "altetec_hull_bests";
        /// <summary>
        /// Lives in the export folder next to the JSON files; see StatePath.
        /// </summary>
        public const string StateFileName = "njord_sailors.tsv";

        /// <summary>
        /// Names are cut to this many characters after control characters are stripped and the text
        /// is trimmed.
        /// </summary>
        private const int MaxNameLength = 64;

        /// <summary>
        /// TopSpeed is the best speed seen in this hull, and HasCap, Cap, Tier and RecordedAtUtc
        /// describe the moment of that best. DistanceMeters and HelmSeconds keep growing with every
        /// stretch in the hull.
        /// </summary>
        public sealed class HullStat // one sailor, one boat model
        {
            public float TopSpeed;
            public bool HasCap;
            public float Cap;
            public int Tier;
            public DateTime RecordedAtUtc;
            public double DistanceMeters;
            public double HelmSeconds;
        }

        public sealed class Sailor
        {
            public string Name;           // last known name; never the identity
            public double DistanceMeters; // every boat
            public double HelmSeconds;
            public long BoatsWrecked;
            public long BoatsChristened;
            /// <summary>
            /// Set only when the sailor row is created or restored, never advanced by later
            /// submissions.
            /// </summary>
            public DateTime FirstSeenUtc;
            public DateTime LastSeenUtc;
            /// <summary>
            /// Keyed by the cleaned prefab; its Count is what the exports publish as
            /// distinct_hulls_helmed.
            /// </summary>
            public readonly Dictionary<string, HullStat> ByHull = new Dictionary<string, HullStat>();
        }

        // Keyed by player id, never by name. A zero player id never gets a row of its own.
        private static readonly Dictionary<long, Sailor> Sailors = new Dictionary<long, Sailor>();
        /// <summary>
        /// Wrecks reported with player id 0; they appear only in the wreck totals block and the
        /// state file's U line.
        /// </summary>
        private static long _unattributedWrecks;

        /// <summary>
        /// Set by every accepted submission and cleared only by a Write that finished all four
        /// steps, or by Reset.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Set before the file is read, so a failed read is not retried until Reset clears it.
        /// </summary>
        private static bool _stateLoaded;

        /// <summary>
        /// A missing config entry counts as disabled, and the sailor stats also need the export
        /// module itself enabled.
        /// </summary>
        public static bool IsEnabled =>
            NjordAltetecExport.IsEnabled && NjordConfig.Altetec_Sailors_Enable != null
                                          && NjordConfig.Altetec_Sailors_Enable.Value;

        public static bool Dirty => _dirty;
        public static string StatePath => Path.Combine(NjordAltetecExport.Folder, StateFileName);

        // ----------------------------------------------------------------- ingest

        /// <summary>
        /// One finished sailing stretch. Distance and helm time are added to the sailor's and the
        /// hull's totals; a higher top speed becomes the new personal best for that hull. Zeros add
        /// nothing.
        /// </summary>
        public static void SubmitSailing(long playerId, string name, string prefab,
                                         double distanceMeters, double helmSeconds,
                                         float topSpeed, bool hasCap, float cap, int tier)
        {
            if (!IsEnabled || playerId == 0) return;
            prefab = NjordAltetecExport.CleanPrefab(prefab);
            if (prefab.Length == 0) return;

            // Bad values become zero instead of rejecting the call, so a NaN distance still lets a
            // valid top speed through.
            if (!IsFinite(distanceMeters) || distanceMeters < 0.0) distanceMeters = 0.0;
            if (!IsFinite(helmSeconds) || helmSeconds < 0.0) helmSeconds = 0.0;
            if (float.IsNaN(topSpeed) || float.IsInfinity(topSpeed) || topSpeed < 0.0f) topSpeed = 0.0f;
            // A zero, negative or non-finite cap is stored as no cap at all.
            if (hasCap && (float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0.0f)) hasCap = false;
            // A stretch with distance 0, helm 0 and speed 0 returns here, before GetOrCreate, so
            // it neither creates a sailor nor marks the roster dirty.
            if (distanceMeters <= 0.0 && helmSeconds <= 0.0 && topSpeed <= 0.0f) return;

            var s = GetOrCreate(playerId, name);
            s.DistanceMeters += distanceMeters;
            s.HelmSeconds += helmSeconds;
            s.LastSeenUtc = DateTime.UtcNow;

            // The first stretch in a hull creates its stat with TopSpeed 0, so any positive speed
            // becomes the first best.
            if (!s.ByHull.TryGetValue(prefab, out HullStat h)) { h = new HullStat(); s.ByHull[prefab] = h; }
            h.DistanceMeters += distanceMeters;
            h.HelmSeconds += helmSeconds;

            // Personal best per hull; the cap and tier in effect at that moment are kept with it.
            if (topSpeed > h.TopSpeed)
            {
                // The comparison is strict: a best of 12.5 met again by 12.5 keeps the earlier
                // cap, tier and time.
                h.TopSpeed = topSpeed; h.HasCap = hasCap; h.Cap = cap;
                // A tier of 0 or below is stored as 1; the writers and LoadState apply the same
                // floor.
                h.Tier = tier > 0 ? tier : 1;
                h.RecordedAtUtc = DateTime.UtcNow;
            }
            _dirty = true;
        }

        /// <summary>A wrecked boat. Counted as unattributed when no player id is known.</summary>
        public static void SubmitWreck(long playerId, string name)
        {
            if (!IsEnabled) return;
            // With no id there is no row to hold a name, so only the counter moves.
            if (playerId == 0) { _unattributedWrecks++; _dirty = true; return; }
            var s = GetOrCreate(playerId, name);
            s.BoatsWrecked++;
            s.LastSeenUtc = DateTime.UtcNow;
            _dirty = true;
        }

        /// <summary>A boat given a name that was not there before.</summary>
        public static void SubmitChristening(long playerId, string name)
        {
            if (!IsEnabled || playerId == 0) return;
            var s = GetOrCreate(playerId, name);
            s.BoatsChristened++;
            s.LastSeenUtc = DateTime.UtcNow;
            _dirty = true;
        }

        /// <summary>
        /// A new sailor gets first and last seen set to now. Callers then update LastSeenUtc
        /// themselves on each submission.
        /// </summary>
        private static Sailor GetOrCreate(long playerId, string name)
        {
            if (!Sailors.TryGetValue(playerId, out Sailor s))
            {
                s = new Sailor { FirstSeenUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow };
                Sailors[playerId] = s;
            }
            string n = SanitizeName(name); if (n != null) s.Name = n; // last known name; never overwrite a good one with a blank
            return s;
        }

        // ------------------------------------------------------------------ write

        private static int RowBudget => NjordConfig.Altetec_RowBudget == null ? NjordAltetecWriter.DefaultRowBudget
                                      : (int)NjordConfig.Altetec_RowBudget.Value;

        /// <summary>
        /// Writes the three exports and the state file.
        /// </summary>
        public static void Write()
        {
            if (!IsEnabled) return;
            try
            {
                // The three exports run first and the state file last. An exception in any of them
                // skips the rest, leaves _dirty true and is logged below, not rethrown.
                WriteSailors();
                WriteWrecks();
                WriteHullBests();
                SaveState();
                _dirty = false;
                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Debug($"[Altetec] Wrote sailor exports ({Sailors.Count} sailor(s)).");
            }
            catch (Exception e)
            {
                NjordDebug.Error("[Altetec] Sailors export write failed: " + e.Message);
            }
        }

        private static List<long> SortedIds()
        {
            // Stable order keeps two exports identical when nothing changed.
            var ids = new List<long>(Sailors.Keys);
            ids.Sort();
            return ids;
        }

        /// <summary>
        /// An empty or missing name is published as the JSON literal null rather than an empty
        /// string.
        /// </summary>
        private static string NameJson(string name) =>
            string.IsNullOrEmpty(name) ? "null" : NjordAltetecExport.JsonString(name);

        /// <summary>
        /// Groups leader entries by metric name, creating each list on first use, so BuildLeaders
        /// receives one list per field.
        /// </summary>
        private static void AddLeader(Dictionary<string, List<NjordAltetecWriter.LeaderEntry>> map,
                                      string field, string name, long id, double value)
        {
            if (!map.TryGetValue(field, out var list)) { list = new List<NjordAltetecWriter.LeaderEntry>(); map[field] = list; }
            list.Add(new NjordAltetecWriter.LeaderEntry { Name = name, PlayerId = id, Value = value });
        }

        /// <summary>
        /// One row per sailor, keyed by the id string, plus leader lists for distance, helm time
        /// and hull count.
        /// </summary>
        private static void WriteSailors()
        {
            var rows = new List<NjordAltetecWriter.Row>();
            var roster = new Dictionary<string, List<NjordAltetecWriter.LeaderEntry>>();
            foreach (var id in SortedIds())
            {
                var s = Sailors[id]; if (s == null) continue;
                var row = new NjordAltetecWriter.Row(id.ToString(CultureInfo.InvariantCulture))
                    .Add("player_id", id.ToString(CultureInfo.InvariantCulture))
                    .Add("name", NameJson(s.Name))
                    .Add("distance_sailed_meters", NjordAltetecExport.NumD(s.DistanceMeters))
                    .Add("helm_seconds", NjordAltetecExport.NumD(s.HelmSeconds))
                    .Add("distinct_hulls_helmed", s.ByHull.Count.ToString(CultureInfo.InvariantCulture))
                    .Add("last_seen", NjordAltetecExport.JsonString(NjordAltetecExport.Iso(s.LastSeenUtc)));
                rows.Add(row);
                AddLeader(roster, "distance_sailed_meters", s.Name, id, s.DistanceMeters);
                AddLeader(roster, "helm_seconds", s.Name, id, s.HelmSeconds);
                // The hull count is passed as a double so it ranks alongside the other metrics.
                AddLeader(roster, "distinct_hulls_helmed", s.Name, id, s.ByHull.Count);
            }
            NjordAltetecWriter.WriteParts(SailorsBaseName, "sailors", rows,
                NjordAltetecWriter.BuildLeaders(roster), null, RowBudget);
        }

        private static void WriteWrecks()
        {
            var rows = new List<NjordAltetecWriter.Row>();
            var roster = new Dictionary<string, List<NjordAltetecWriter.LeaderEntry>>();
            long attributed = 0;
            foreach (var id in SortedIds())
            {
                var s = Sailors[id]; if (s == null) continue;
                // Sums each row's wrecks so the totals block can split them from the unattributed
                // ones.
                attributed += s.BoatsWrecked;
                var row = new NjordAltetecWriter.Row(id.ToString(CultureInfo.InvariantCulture))
                    .Add("player_id", id.ToString(CultureInfo.InvariantCulture))
                    .Add("name", NameJson(s.Name))
                    .Add("boats_wrecked", s.BoatsWrecked.ToString(CultureInfo.InvariantCulture))
                    .Add("boats_christened", s.BoatsChristened.ToString(CultureInfo.InvariantCulture));
                rows.Add(row);
                AddLeader(roster, "boats_wrecked", s.Name, id, s.BoatsWrecked);
                AddLeader(roster, "boats_christened", s.Name, id, s.BoatsChristened);
            }

            // Unattributed wrecks have no row, so they ride along in a totals block.
            var sb = new StringBuilder(160);
            // Pre-formatted JSON text, two-space indented and ending with a comma after the
            // closing brace, handed to WriteParts as is.
            sb.Append("  \"totals\": {\n");
            // Example: sailors with 3 and 2 wrecks plus 4 unattributed give boats_wrecked 9,
            // attributed 5 and unattributed 4.
            sb.Append("    \"boats_wrecked\": ").Append((attributed + _unattributedWrecks).ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("    \"boats_wrecked_attributed\": ").Append(attributed.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("    \"boats_wrecked_unattributed\": ").Append(_unattributedWrecks.ToString(CultureInfo.InvariantCulture)).Append("\n");
            sb.Append("  },\n");

            NjordAltetecWriter.WriteParts(WrecksBaseName, "wrecks", rows,
                NjordAltetecWriter.BuildLeaders(roster), sb.ToString(), RowBudget);
        }

        /// <summary>
        /// One row per sailor and hull, keyed "id:prefab". Hulls are sorted ordinally within each
        /// sailor, so the row order is fully fixed.
        /// </summary>
        private static void WriteHullBests()
        {
            var rows = new List<NjordAltetecWriter.Row>();
            var roster = new Dictionary<string, List<NjordAltetecWriter.LeaderEntry>>();
            foreach (var id in SortedIds())
            {
                var s = Sailors[id]; if (s == null) continue;
                var prefabs = new List<string>(s.ByHull.Keys);
                prefabs.Sort(StringComparer.Ordinal);
                foreach (var prefab in prefabs)
                {
                    var h = s.ByHull[prefab]; if (h == null) continue;
                    // The label is the name, or "?" when none is known, followed by the prefab in
                    // parentheses. Leader entries use it, so one sailor can appear once per hull.
                    string label = (string.IsNullOrEmpty(s.Name) ? "?" : s.Name) + " (" + prefab + ")";
                    var row = new NjordAltetecWriter.Row(id.ToString(CultureInfo.InvariantCulture) + ":" + prefab)
                        .Add("name", NjordAltetecExport.JsonString(label))
                        .Add("player_id", id.ToString(CultureInfo.InvariantCulture))
                        .Add("hull", NjordAltetecExport.JsonString(prefab))
                        .Add("personal_best_speed", h.TopSpeed > 0.0f ? NjordAltetecExport.Num(h.TopSpeed) : "null")
                        .Add("cap_in_effect", h.HasCap ? NjordAltetecExport.Num(h.Cap) : "null")
                        .Add("tier", h.TopSpeed > 0.0f ? (h.Tier > 0 ? h.Tier : 1).ToString(CultureInfo.InvariantCulture) : "null")
                        .Add("recorded_at", h.RecordedAtUtc == default(DateTime) ? "null" : NjordAltetecExport.JsonString(NjordAltetecExport.Iso(h.RecordedAtUtc)))
                        .Add("distance_sailed_meters", NjordAltetecExport.NumD(h.DistanceMeters))
                        .Add("helm_seconds", NjordAltetecExport.NumD(h.HelmSeconds));
                    rows.Add(row);
                    // Only hulls with a positive best compete on the speed board, while every hull
                    // ranks for distance and helm time.
                    if (h.TopSpeed > 0.0f) AddLeader(roster, "personal_best_speed", label, id, h.TopSpeed);
                    AddLeader(roster, "distance_sailed_meters", label, id, h.DistanceMeters);
                    AddLeader(roster, "helm_seconds", label, id, h.HelmSeconds);
                }
            }
            NjordAltetecWriter.WriteParts(HullsBaseName, "hull_bests", rows,
                NjordAltetecWriter.BuildLeaders(roster), null, RowBudget);
        }

        // ------------------------------------------------------------ persistence

        /// <summary>
        /// Restores the roster. Bad lines are skipped, so a half-written or old-format file costs
        /// at most the rows it mangled rather than the whole roster.
        /// </summary>
        public static void LoadState()
        {
            if (_stateLoaded) return;
            _stateLoaded = true;
            try
            {
                if (!File.Exists(StatePath)) return;
                foreach (var raw in File.ReadAllLines(StatePath))
                {
                    // Also strips a stray carriage return left inside a line, so the last field
                    // parses cleanly.
                    string line = raw.TrimEnd('\r', '\n');
                    if (line.Length == 0 || line[0] == '#') continue;
                    var f = line.Split('\t');
                    // S lines need all nine fields; shorter ones are skipped. Id 0 is refused
                    // below to keep the rule that it never owns a row.
                    if (f[0] == "S" && f.Length >= 9)
                    {
                        if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) || id == 0) continue;
                        var s = new Sailor
                        {
                            Name = f[2].Length > 0 ? f[2] : null,
                            DistanceMeters = ParseD(f[3]), HelmSeconds = ParseD(f[4]),
                            BoatsWrecked = ParseL(f[5]), BoatsChristened = ParseL(f[6]),
                            FirstSeenUtc = ParseT(f[7]), LastSeenUtc = ParseT(f[8]),
                        };
                        // The replacement also drops any H lines already attached to that id,
                        // since the new Sailor starts with an empty ByHull.
                        Sailors[id] = s; // a second S line for one id replaces the earlier one
                    }
                    else if (f[0] == "H" && f.Length >= 8)
                    {
                        if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) continue;
                        if (!Sailors.TryGetValue(id, out Sailor s)) continue; // an H line needs its S line
                        // Cleaned the same way as at submission, so restored keys match new
                        // stretches in the same hull.
                        string prefab = NjordAltetecExport.CleanPrefab(f[2]);
                        if (prefab.Length == 0) continue;
                        float cap = 0.0f;
                        // An empty or unparseable cap field restores as no cap, matching how
                        // SaveState writes a missing cap.
                        bool hasCap = f[4].Length > 0 && float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out cap);
                        // The ninth field is optional, so eight-field lines get tier 1. A failed
                        // parse leaves 0, which the floor below turns into 1.
                        int tier = 1; if (f.Length >= 9) int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out tier);
                        s.ByHull[prefab] = new HullStat
                        {
                            TopSpeed = (float)ParseD(f[3]), HasCap = hasCap, Cap = cap,
                            Tier = tier > 0 ? tier : 1,
                            RecordedAtUtc = ParseT(f[5]),
                            DistanceMeters = ParseD(f[6]), HelmSeconds = ParseD(f[7]),
                        };
                    }
                    else if (f[0] == "U" && f.Length >= 2) _unattributedWrecks = ParseL(f[1]);
                }
                NjordDebug.Log($"[Altetec] Restored {Sailors.Count} sailor(s) from {StateFileName}.");
            }
            catch (Exception e)
            {
                // A read error is only logged as a warning; sailors restored before it stay in
                // memory.
                NjordDebug.Warn("[Altetec] Could not read njord_sailors.tsv: " + e.Message + ". Starting from an empty roster.");
            }
        }

        /// <summary>
        /// Writes the U line first, then each sailor's S line followed by its H lines, in
        /// dictionary order rather than sorted. Doubles use the "R" format so a reload gives back
        /// the same values.
        /// </summary>
        private static void SaveState()
        {
            var b = new StringBuilder(512);
            b.Append("# Njord sailor stats v1 - internal state, not the AlteTec contract.\n");
            b.Append("# S\tplayer_id\tname\tdistance_m\thelm_s\twrecked\tchristened\tfirst_seen\tlast_seen\n");
            b.Append("# H\tplayer_id\tprefab\ttop_speed\tcap\trecorded_at\tdistance_m\thelm_s\ttier\n");
            b.Append("# U\tunattributed_wrecks\n");
            b.Append("U\t").Append(_unattributedWrecks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var kv in Sailors)
            {
                var s = kv.Value; if (s == null) continue;
                b.Append("S\t").Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('\t')
                 .Append(s.Name ?? "").Append('\t')
                 .Append(s.DistanceMeters.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                 .Append(s.HelmSeconds.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                 .Append(s.BoatsWrecked.ToString(CultureInfo.InvariantCulture)).Append('\t')
                 .Append(s.BoatsChristened.ToString(CultureInfo.InvariantCulture)).Append('\t')
                 .Append(NjordAltetecExport.Iso(s.FirstSeenUtc)).Append('\t')
                 .Append(NjordAltetecExport.Iso(s.LastSeenUtc)).Append('\n');
                foreach (var hkv in s.ByHull)
                {
                    var h = hkv.Value; if (h == null) continue;
                    b.Append("H\t").Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(hkv.Key).Append('\t')
                     .Append(h.TopSpeed.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                     .Append(h.HasCap ? h.Cap.ToString("R", CultureInfo.InvariantCulture) : "").Append('\t')
                     .Append(h.RecordedAtUtc == default(DateTime) ? "" : NjordAltetecExport.Iso(h.RecordedAtUtc)).Append('\t')
                     .Append(h.DistanceMeters.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                     .Append(h.HelmSeconds.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                     .Append((h.Tier > 0 ? h.Tier : 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            NjordAltetecExport.WriteAtomic(StatePath, b.ToString());
        }

        public static void Reset()
        {
            // Flushes pending changes first and ignores any failure. Then everything is cleared,
            // including _stateLoaded, so the next LoadState reads the file again.
            if (_dirty) { try { Write(); } catch { } }
            Sailors.Clear(); _unattributedWrecks = 0; _dirty = false; _stateLoaded = false;
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        /// <summary>
        /// Unparseable text yields 0, so one bad numeric field zeroes that value instead of
        /// dropping the line.
        /// </summary>
        private static double ParseD(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;
        private static long ParseL(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L;

        /// <summary>
        /// Empty or unparseable text gives default(DateTime), which the writers treat as no time. A
        /// string without a zone is taken as UTC.
        /// </summary>
        private static DateTime ParseT(string s)
        {
            if (s.Length == 0) return default(DateTime);
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime v) ? v : default(DateTime);
        }
        /// <summary>
        /// Drops every character below 32, including tab and newline, which would otherwise break
        /// the state file's columns. It then trims, cuts to MaxNameLength and trims again. Example:
        /// "  \tAB  " gives "AB", and text with nothing left gives null.
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name) if (c >= 32) sb.Append(c);
            string t = sb.ToString().Trim();
            if (t.Length == 0) return null;
            if (t.Length > MaxNameLength) t = t.Substring(0, MaxNameLength).Trim();
            return t.Length == 0 ? null : t;
        }
    }
}
