/*
 * Gathers boat speed samples, wrecks and christenings that peers send over routed RPCs and, on the
 * server only, turns them into a JSON export file and a tab-separated state file. InitWhenReady is
 * the single entry point: it waits for the network, registers the three RPC handlers on every
 * peer, and on the server loads saved records and starts the write loop and census loop. Incoming
 * speed reports go through Submit into the shared Records table and set _dirty. WriteLoop then
 * calls TryWrite, which builds the JSON, swaps it in with WriteAtomic and saves the state file.
 * Shutdown flushes any pending write and clears all static state so the next world starts clean.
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
    // ============================================================================
    //  Njord -> AlteTec export.
    // ----------------------------------------------------------------------------
    // Clients report speed samples, wrecks and christenings over routed RPCs;
    // the server folds them into a per-prefab speed-record table, writes
    // altetec_boats.json atomically every Altetec_WriteInterval, and keeps the
    // records in a tab-separated state file under BepInEx/config/Njord/ so a
    // server restart does not zero them.
    // ============================================================================
    public static class NjordAltetecExport
    {
        // ---------------------------------------------------------------------
        // One boat type's record.
        // ---------------------------------------------------------------------
        public sealed class SpeedRecord
        {
            public float TopSpeed;        // max observed speed; 0 = nothing recorded
            public bool HasCap;           // cap was in effect at that sample
            public float Cap;
            /// <summary>
            /// Left at default(DateTime) until a sample beats the record; that default becomes
            /// "recorded_at": null in the export and an empty column in the state file.
            /// </summary>
            public DateTime RecordedAtUtc;
            public string Helmsman;       // character on the tiller; null if unknown
            public int Tier;              // build tier at the record
            /// <summary>
            /// Running totals built from the per-report deltas in Submit, so they only grow until
            /// Shutdown clears the table.
            /// </summary>
            public long SamplesObserved;
            public long SamplesRecorded;
        }

        /// <summary>
        /// Handlers are registered and messages are sent under these exact strings, so every peer
        /// has to use the same names or its reports are never received.
        /// </summary>
        public const string RpcSpeedReport = "Njord_AltetecSpeedReport";
        public const string RpcWreckReport = "Njord_AltetecWreckReport";
        public const string RpcChristening = "Njord_AltetecChristening";

        // Every report carries this first; a mismatching version is dropped.
        public const int WireVersion = 3;
        /// <summary>
        /// Written as "schema_version" in this export and in every part that NjordAltetecWriter
        /// produces.
        /// </summary>
        public const int SchemaVersion = 5;

        public const string ExportFileName = "altetec_boats.json";
        public const string StateFileName = "njord_speed_records.tsv";
        public const string SubFolder = "Njord";

        /// <summary>
        /// Applied after control characters are removed, so a 70-character name keeps its first 64
        /// characters, with any trailing space trimmed.
        /// </summary>
        private const int MaxHelmsmanLength = 64;

        /// <summary>
        /// A config entry that has not been bound yet counts as disabled, so this can be read
        /// before the config loads.
        /// </summary>
        public static bool IsEnabled =>
            NjordConfig.Altetec_Enable != null && NjordConfig.Altetec_Enable.Value;

        /// <summary>
        /// Shared with NjordAltetecWriter, so both the export and the multi-part files sit in one
        /// folder under the BepInEx config path.
        /// </summary>
        internal static string Folder =>
            Path.Combine(BepInEx.Paths.ConfigPath, SubFolder);

        public static string ExportPath => Path.Combine(Folder, ExportFileName);
        public static string StatePath => Path.Combine(Folder, StateFileName);

        // ---------------------------------------------------------------------
        // Server records, keyed by prefab name with "(Clone)" stripped.
        // ---------------------------------------------------------------------
        private static readonly Dictionary<string, SpeedRecord> Records = new Dictionary<string, SpeedRecord>();

        // Census (only while enabled).
        private static Dictionary<string, int> _census;
        /// <summary>
        /// Stamped by SetCensus and written as world_boats.generated_at, so readers can see how old
        /// the census counts are.
        /// </summary>
        private static DateTime _censusAtUtc;

        // Lifecycle ---------------------------------------------------------
        private static bool _initialized;
        /// <summary>
        /// Stays set after the first success so a repeat InitWhenReady in the same session does not
        /// register the handlers twice; Shutdown clears it.
        /// </summary>
        private static bool _rpcRegistered;
        /// <summary>
        /// Set by Submit and SetCensus and cleared only after a successful TryWrite, so a failed
        /// write is tried again on the next pass.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Makes LoadState run once per session, so records already in memory are not overwritten
        /// by the file again.
        /// </summary>
        private static bool _stateLoaded;

        // ---------------------------------------------------------------------
        // Entry point. Waits up to 30 s for ZRoutedRpc / ZNet to come up.
        // ---------------------------------------------------------------------
        public static IEnumerator InitWhenReady()
        {
            // The flag is set before the first yield, so a second call made while this coroutine
            // is still waiting returns at once.
            if (_initialized)
                yield break;
            _initialized = true;

            float waited = 0f;
            // Time.deltaTime adds up frame time, so the wait ends after about 30 seconds however
            // many frames that takes.
            while ((ZRoutedRpc.instance == null || ZNet.instance == null) && waited < 30f)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                NjordDebug.Warn("[Altetec] Network layer never came up; export disabled for this session.");
                // Clearing the flag lets a later InitWhenReady call try again rather than staying
                // off for good.
                _initialized = false;
                yield break;
            }

            // Registration happens on clients as well, but every handler returns early unless ZNet
            // reports this peer as the server.
            RegisterRpc();

            // Client peers report samples; only the server owns the file.
            if (!ZNet.instance.IsServer())
            {
                NjordDebug.Info("[Altetec] Client peer: sampling only, the server writes the file.");
                yield break;
            }

            // Saved records must be in the table before WriteLoop's first write, or that write
            // would replace the file with an empty table.
            LoadState();
            NjordSailorStats.LoadState();
            NjordDebug.Log($"[Altetec] Export active -> {ExportPath}");
            // Both coroutines run on the plugin's MonoBehaviour, and only on the server.
            Plugin.Instance.StartCoroutine(WriteLoop());
            Plugin.Instance.StartCoroutine(NjordBoatCensus.CensusLoop());
        }

        // Called when the world unloads: flush a pending write, then reset.
        public static void Shutdown()
        {
            // The flush runs first because everything below empties the table that TryWrite would
            // write out.
            if (_dirty)
                TryWrite();

            _initialized = false;
            _stateLoaded = false;
            _dirty = false;
            _census = null;
            _rpcRegistered = false;

            // Records is cleared in place because it is readonly; the census and sailor stats are
            // reset along with it so no world carries data into the next.
            Records.Clear();
            NjordBoatCensus.Reset();
            NjordSailorStats.Reset();
        }

        // ---------------------------------------------------------------------
        // Networking.
        // ---------------------------------------------------------------------
        private static void RegisterRpc()
        {
            // The flag is set only after all three Register calls succeed, so if one throws, the
            // next InitWhenReady tries the whole set again.
            if (_rpcRegistered)
                return;

            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcSpeedReport, RPC_SpeedReport);
                ZRoutedRpc.instance.Register<ZPackage>(RpcWreckReport, RPC_WreckReport);
                ZRoutedRpc.instance.Register<ZPackage>(RpcChristening, RPC_Christening);
                _rpcRegistered = true;
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Altetec] Could not register {RpcSpeedReport}: {e.Message}");
            }
        }

        // A peer can send arbitrary bytes on this id, so every read is guarded.
        private static void RPC_SpeedReport(long sender, ZPackage pkg)
        {
            // Clients also have this handler registered, so this check keeps the table and the
            // files owned by the server alone.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (!IsEnabled || pkg == null)
                return;

            try
            {
                // The version int always comes first; if a sender uses a different layout, the
                // report is dropped here before any other field is read.
                int wire = pkg.ReadInt();
                if (wire != WireVersion)
                {
                    NjordDebug.Warn(
                        $"[Altetec] Ignoring speed report from peer {sender}: " +
                        $"wire version {wire}, expected {WireVersion}.");
                    return;
                }

                // Fields are read in the exact order the sender wrote them; a short or reordered
                // package throws while reading and ends up in the catch below.
                string prefab = pkg.ReadString();
                float topSpeed = pkg.ReadSingle();
                bool hasCap = pkg.ReadBool();
                float cap = pkg.ReadSingle();
                int tier = pkg.ReadInt();
                string helmsman = pkg.ReadString();
                int observedDelta = pkg.ReadInt();
                int recordedDelta = pkg.ReadInt();
                long sailBoatId = pkg.ReadLong();
                float helmX = pkg.ReadSingle();
                float helmZ = pkg.ReadSingle();

                // Submit cleans the prefab and helmsman itself, so raw values from the wire can be
                // passed straight through.
                Submit(prefab, topSpeed, hasCap, cap, tier, helmsman, observedDelta, recordedDelta);
                // The sailor-stats side gets the same sample, together with the boat id and the
                // tiller's X/Z position.
                NjordSailorStats.SubmitSailing(sailBoatId, helmsman, prefab,
                    helmX, helmZ, topSpeed, hasCap, cap, tier);
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Altetec] Malformed speed report from peer {sender}: {e.Message}");
            }
        }

        // Wreck half of the channel.
        private static void RPC_WreckReport(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (!IsEnabled || pkg == null)
                return;

            try
            {
                // Unlike a speed report, a version mismatch here is dropped without a log line.
                int wire = pkg.ReadInt();
                if (wire != WireVersion)
                    return;

                // The read order (version, prefab, player id, helmsman) matches what ReportWreck
                // writes.
                string prefab = pkg.ReadString();
                long player = pkg.ReadLong();
                string helmsman = pkg.ReadString();

                // A player id of 0 is passed through as is; the debug line below shows such a
                // wreck as "unattributed".
                NjordSailorStats.SubmitWreck(player, helmsman);

                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Debug($"[Altetec] Wreck: {prefab} -> {(player != 0L ? (helmsman ?? player.ToString()) : "unattributed")}");
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Altetec] Malformed wreck report from peer {sender}: {e.Message}");
            }
        }

        // Christening half of the channel: a player's chosen name.
        private static void RPC_Christening(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (!IsEnabled || pkg == null)
                return;

            try
            {
                // The read order (version, player id, name) matches ReportChristening.
                if (pkg.ReadInt() != WireVersion)
                    return;

                long player = pkg.ReadLong();
                string name = pkg.ReadString();
                NjordSailorStats.SubmitChristening(player, name);
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Altetec] Malformed christening report from peer {sender}: {e.Message}");
            }
        }

        // ---------------------------------------------------------------------
        // Record intake (server only).
        // ---------------------------------------------------------------------

        // Fold one observation into the table: sample counts always add up,
        // the record itself only moves when the speed beats it.
        public static void Submit(string prefab, float topSpeed, bool hasCap,
            float cap, int tier, string helmsman, int observedDelta, int recordedDelta)
        {
            // A null or empty prefab is dropped first, and so is one that becomes empty once
            // "(Clone)" is removed, because the prefab is the table key.
            if (string.IsNullOrEmpty(prefab))
                return;

            prefab = CleanPrefab(prefab);
            if (prefab.Length == 0)
                return;

            // NaN, infinite or negative speeds become 0, so the sample counts can still be added
            // while the speed cannot set a record.
            if (float.IsNaN(topSpeed) || float.IsInfinity(topSpeed) || topSpeed < 0f)
                topSpeed = 0f;
            // A cap that is not a positive finite number counts as no cap at all, which the export
            // writes as null.
            if (hasCap && (float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0f))
                hasCap = false;
            if (observedDelta < 0)
                observedDelta = 0;
            if (recordedDelta < 0)
                recordedDelta = 0;
            // A report that carries no speed and no counts is a no-op, so it never creates an
            // empty record or marks the table dirty.
            if (topSpeed <= 0f && observedDelta == 0 && recordedDelta == 0)
                return;

            string helm = SanitizeHelmsman(helmsman);

            SpeedRecord record;
            // The first report for a prefab creates its record with TopSpeed 0, so any positive
            // speed beats it.
            if (!Records.TryGetValue(prefab, out record))
            {
                record = new SpeedRecord();
                Records[prefab] = record;
            }

            // Counts add up whether or not the speed is a record; for example, with a stored 10.0,
            // a report of 8.0 with observedDelta 5 adds 5 samples and leaves the speed at 10.0.
            record.SamplesObserved += observedDelta;
            record.SamplesRecorded += recordedDelta;

            // The comparison is strict, so a tie keeps the earlier helmsman and timestamp.
            if (topSpeed > record.TopSpeed)
            {
                // Cap, helmsman, tier and timestamp always move WITH the speed.
                record.TopSpeed = topSpeed;
                record.HasCap = hasCap;
                record.Cap = cap;
                // A tier of zero or below is stored as 1, the same floor that LoadState and the
                // writers use.
                record.Tier = tier > 0 ? tier : 1;
                record.Helmsman = helm;
                record.RecordedAtUtc = DateTime.UtcNow;
            }

            // Marked dirty even when only the counts changed, because samples_observed and
            // samples_recorded appear in the export.
            _dirty = true;
        }

        public static void SetCensus(Dictionary<string, int> counts)
        {
            // The caller's dictionary is kept by reference rather than copied, so later changes to
            // it show up in the next write.
            _census = counts;
            _censusAtUtc = DateTime.UtcNow;
            _dirty = true;
        }

        // Fire-and-forget wreck report to the server.
        public static void ReportWreck(string prefab, long playerId, string helmsman)
        {
            // This runs on whichever peer saw the wreck; the server-side handler does the
            // filtering.
            if (!IsEnabled || ZRoutedRpc.instance == null)
                return;

            try
            {
                // The write order here has to match the read order in RPC_WreckReport.
                var pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(CleanPrefab(prefab));
                pkg.Write(playerId);
                pkg.Write(helmsman ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcWreckReport, new object[] { pkg });
            }
            catch (Exception e)
            {
                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Warn($"[Altetec] Wreck report failed to send: {e.Message}");
            }
        }

        // Fire-and-forget christening report; an empty name is sent as-is.
        public static void ReportChristening(long playerId, string name)
        {
            // Player id 0 is never sent, because a christening only means something when tied to a
            // player.
            if (!IsEnabled || playerId == 0L || ZRoutedRpc.instance == null)
                return;

            try
            {
                var pkg = new ZPackage();
                pkg.Write(WireVersion);
                pkg.Write(playerId);
                pkg.Write(name ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcChristening, new object[] { pkg });
            }
            catch (Exception e)
            {
                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Warn($"[Altetec] Christening report failed to send: {e.Message}");
            }
        }

        // ---------------------------------------------------------------------
        // File output (server only).
        // ---------------------------------------------------------------------

        // First write lands one frame after start.
        private static IEnumerator WriteLoop()
        {
            // Waiting one frame lets the coroutine that started this one finish before the first
            // write.
            yield return null;
            TryWrite();
            NjordSailorStats.Write();

            // The loop ends once ZNet is gone or this peer stops being the server; that is treated
            // as the world unloading, and Shutdown runs after the loop.
            while (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The interval is read again on every pass so config changes apply without a
                // restart; it is clamped to 5..3600 s, so a setting of 2 waits 5 s.
                float interval = Mathf.Clamp(
                    NjordConfig.Altetec_WriteInterval != null ? NjordConfig.Altetec_WriteInterval.Value : 60f,
                    5f, 3600f);

                yield return new WaitForSeconds(interval);

                // While disabled, the loop keeps ticking but writes nothing, so turning the option
                // back on resumes writing without a restart.
                if (!IsEnabled)
                    continue;

                if (_dirty)
                    TryWrite();
                if (NjordSailorStats.Dirty)
                    NjordSailorStats.Write();
            }

            NjordDebug.Info("[Altetec] Write loop stopped (world unloaded).");
            Shutdown();
        }

        private static void TryWrite()
        {
            if (!IsEnabled)
                return;

            try
            {
                // The export is written before the state file; if the export throws, SaveState is
                // skipped and _dirty stays set, so both are retried next time.
                var json = BuildJson();
                WriteAtomic(ExportPath, json);
                SaveState();
                // Cleared only once both files are written.
                _dirty = false;

                if (NjordConfig.Debug_Enable.Value)
                    NjordDebug.Debug($"[Altetec] Wrote {ExportPath} ({Records.Count} record(s)).");
            }
            catch (Exception e)
            {
                // Losing one write only costs one interval of freshness.
                NjordDebug.Error($"[Altetec] Export write failed: {e.Message}");
            }
        }

        // Write-then-rename so a reader never sees a half-written file; falls
        // back to delete + move where File.Replace fails.
        internal static void WriteAtomic(string path, string contents)
        {
            // Creating the folder on demand lets the first write succeed on a fresh install.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The temporary file sits next to the target, so the replace or move stays on the same
            // volume.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, contents, new UTF8Encoding(false));

            // File.Replace needs an existing target, so the very first write is a plain move
            // instead.
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
                return;
            }

            try
            {
                File.Replace(tmp, path, null);
            }
            catch (Exception)
            {
                // In this fallback the target is briefly missing between the delete and the move.
                File.Delete(path);
                File.Move(tmp, path);
            }
        }

        // ----- the export document ----------------------------------------

        private static string BuildJson()
        {
            // Defaults to 900 s when the config entry is missing; it is only reported in the
            // output and does not drive the census here.
            float census = NjordConfig.Altetec_CensusInterval != null
                ? NjordConfig.Altetec_CensusInterval.Value : 900f;

            var sb = new StringBuilder(1024);

            sb.Append("{\n");
            // Every number goes through invariant formatting, so the JSON stays valid in locales
            // that use a decimal comma.
            sb.Append($"  \"schema_version\": {SchemaVersion.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append($"  \"generated_at\": {JsonString(Iso(DateTime.UtcNow))},\n");
            sb.Append($"  \"source\": {JsonString("Njord 2.0.7")},\n");
            sb.Append("  \"intervals\": {\n");
            // The configured value is written as set, before WriteLoop's 5..3600 clamp.
            sb.Append($"    \"speed_write_seconds\": {Num(NjordConfig.Altetec_WriteInterval != null ? NjordConfig.Altetec_WriteInterval.Value : 60f)},\n");
            sb.Append($"    \"census_seconds\": {Num(census)}\n");
            sb.Append("  },\n");

            AppendWorldBoats(sb);
            sb.Append(",\n");
            AppendSpeedRecords(sb);
            // The speed_records block leaves its closing brace open, so this newline and the final
            // brace finish the document.
            sb.Append('\n');
            sb.Append("}\n");
            return sb.ToString();
        }

        private static void AppendWorldBoats(StringBuilder sb)
        {
            // Null until the first SetCensus, so readers can tell "no census yet" apart from an
            // empty census.
            if (_census == null)
            {
                sb.Append("  \"world_boats\": null");
                return;
            }

            // The total adds every value in the census, while by_prefab below lists only the
            // positive ones.
            int total = 0;
            foreach (var kv in _census)
                total += kv.Value;

            sb.Append("  \"world_boats\": {\n");
            sb.Append($"    \"generated_at\": {JsonString(Iso(_censusAtUtc))},\n");
            sb.Append($"    \"total\": {total.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append($"    \"unattributed\": {0.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append("    \"by_prefab\": {");

            // Sorting by ordinal order gives the same key order every time, whatever the culture
            // and whatever the dictionary's own order.
            var names = new List<string>(_census.Keys);
            names.Sort(StringComparer.Ordinal);

            bool first = true;
            foreach (string prefab in names)
            {
                int count = _census[prefab];
                // Types with a count of zero or less are left out; if none remain, the object
                // prints as {}.
                if (count <= 0)
                    continue;

                sb.Append(first ? "\n" : ",\n");
                first = false;
                sb.Append("      ").Append(JsonString(prefab))
                  .Append(": ").Append(count.ToString(CultureInfo.InvariantCulture));
            }

            // The closing text depends on whether any entry was written, which keeps the commas
            // and braces valid in both cases.
            sb.Append(first ? "}\n" : "\n    }\n");
            sb.Append("  }");
        }

        private static void AppendSpeedRecords(StringBuilder sb)
        {
            sb.Append("  \"speed_records\": {");

            // Sorted by ordinal order for the same reason as the census keys.
            var prefabs = new List<string>(Records.Keys);
            prefabs.Sort(StringComparer.Ordinal);

            bool first = true;

            foreach (string prefab in prefabs)
            {
                SpeedRecord r = Records[prefab];
                if (r == null)
                    continue;

                sb.Append(first ? "\n" : ",\n");
                first = false;

                sb.Append("    ").Append(JsonString(prefab)).Append(": {\n");
                // A record that has only sample counts prints null for top_speed and tier rather
                // than 0.
                sb.Append($"      \"top_speed\": {(r.TopSpeed > 0f ? Num(r.TopSpeed) : "null")},\n");
                sb.Append($"      \"cap_in_effect\": {(r.HasCap ? Num(r.Cap) : "null")},\n");
                // The same floor of 1 is applied here, as in Submit and LoadState, so an
                // out-of-range stored tier never reaches the file.
                sb.Append($"      \"tier\": {(r.TopSpeed > 0f ? (r.Tier > 0 ? r.Tier : 1).ToString(CultureInfo.InvariantCulture) : "null")},\n");
                // default(DateTime) means no record has been set yet and prints as null.
                sb.Append($"      \"recorded_at\": {(r.RecordedAtUtc == default(DateTime) ? "null" : JsonString(Iso(r.RecordedAtUtc)))},\n");
                sb.Append($"      \"helmsman\": {(string.IsNullOrEmpty(r.Helmsman) ? "null" : JsonString(r.Helmsman))},\n");
                sb.Append($"      \"samples_observed\": {r.SamplesObserved.ToString(CultureInfo.InvariantCulture)},\n");
                sb.Append($"      \"samples_recorded\": {r.SamplesRecorded.ToString(CultureInfo.InvariantCulture)}\n");
                sb.Append("    }");
            }

            sb.Append(first ? "}" : "\n  }");
        }

        // ----- encoding helpers (top-level: NjordAltetecWriter uses them too) ----

        // Up to three decimals. Invariant culture is load bearing: a comma
        // decimal separator would make the file invalid JSON.
        internal static string Num(float v)
        {
            // JSON has no NaN or Infinity literals, so those values are written as null.
            if (float.IsNaN(v) || float.IsInfinity(v))
                return "null";
            // Rounds to at most three decimals and drops trailing zeros: 12.34567 gives "12.346"
            // and 3.0 gives "3".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static string NumD(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                return "null";
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts to UTC and writes seven fractional digits with a literal Z, for example
        /// 2000-01-02T03:04:05.1234567Z.
        /// </summary>
        internal static string Iso(DateTime utc) =>
            utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

        internal static string JsonString(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Characters from 0x80 up pass through as is and are encoded by the
                        // writer's UTF-8 (no BOM).
                        if (c < 0x20 || c == 0x7f)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        // Persistence: BepInEx/config/Njord/njord_speed_records.tsv
        // ---------------------------------------------------------------------

        // Tolerant reader: a malformed row is skipped, never fatal.
        private static void LoadState()
        {
            // The flag is set before the file is read, so a failed read is not retried and the
            // table simply starts empty.
            if (_stateLoaded)
                return;
            _stateLoaded = true;

            try
            {
                if (!File.Exists(StatePath))
                    return;

                var invariant = CultureInfo.InvariantCulture;

                // If the same prefab appears on several rows (for example "Boat" and
                // "Boat(Clone)", which clean to the same key), the last row wins.
                foreach (string raw in File.ReadAllLines(StatePath))
                {
                    // Blank lines and lines starting with # are skipped, which covers the two
                    // header lines that SaveState writes.
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                        continue;

                    // Rows with fewer than seven columns are skipped; the eighth column, the tier,
                    // may be missing.
                    string[] cols = line.Split('\t');
                    // prefab, top_speed, cap, recorded_at, helmsman, observed, recorded[, tier]
                    if (cols.Length < 7)
                        continue;

                    string prefab = CleanPrefab(cols[0]);
                    if (prefab.Length == 0)
                        continue;

                    float topSpeed;
                    if (!float.TryParse(cols[1], NumberStyles.Float, invariant, out topSpeed))
                        continue;

                    float capVal = 0f;
                    // An empty or unreadable cap column means no cap, with Cap left at 0.
                    bool hasCap = cols[2].Length > 0 &&
                        float.TryParse(cols[2], NumberStyles.Float, invariant, out capVal);

                    // An unreadable timestamp leaves recordedAt at default, which the export then
                    // writes as null.
                    DateTime recordedAt = default(DateTime);
                    if (cols[3].Length > 0)
                        DateTime.TryParse(cols[3], invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out recordedAt);

                    // An unreadable count becomes 0, because TryParse sets its output to zero when
                    // it fails.
                    long observed; long.TryParse(cols[5], NumberStyles.Integer, invariant, out observed);
                    long recorded; long.TryParse(cols[6], NumberStyles.Integer, invariant, out recorded);

                    // Optional eighth column: the tier.
                    int tier = 1;
                    // A failed tier parse leaves 0, which the floor below turns back into 1.
                    if (cols.Length >= 8)
                        int.TryParse(cols[7], NumberStyles.Integer, invariant, out tier);

                    // Each row replaces the whole record, so nothing from an earlier row with the
                    // same key is kept.
                    Records[prefab] = new SpeedRecord
                    {
                        TopSpeed = topSpeed,
                        HasCap = hasCap,
                        Cap = capVal,
                        RecordedAtUtc = recordedAt,
                        Tier = tier > 0 ? tier : 1,
                        Helmsman = cols[4].Length > 0 ? cols[4] : null,
                        SamplesObserved = observed,
                        SamplesRecorded = recorded
                    };
                }

                NjordDebug.Log($"[Altetec] Restored {Records.Count} speed record(s) from {StateFileName}.");
            }
            catch (Exception e)
            {
                NjordDebug.Warn($"[Altetec] Could not read {StateFileName}: {e.Message}. Starting from an empty table.");
            }
        }

        private static void SaveState()
        {
            var sb = new StringBuilder(256);
            // The two # lines are skipped by LoadState when the file is read back.
            sb.Append("# Njord speed records v1 - internal state, not the AlteTec contract.\n");
            sb.Append("# prefab\ttop_speed\tcap_in_effect\trecorded_at\thelmsman\tsamples_observed\tsamples_recorded\ttier\n");

            // Rows are written in dictionary order, not sorted; LoadState does not depend on the
            // order.
            foreach (var kv in Records)
            {
                SpeedRecord r = kv.Value;
                if (r == null)
                    continue;

                sb.Append(kv.Key).Append('\t');
                // The "R" round-trip format writes floats so that they parse back to the same
                // value on the next load.
                sb.Append(r.TopSpeed.ToString("R", CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(r.HasCap ? r.Cap.ToString("R", CultureInfo.InvariantCulture) : "").Append('\t');
                sb.Append(r.RecordedAtUtc == default(DateTime) ? "" : Iso(r.RecordedAtUtc)).Append('\t');
                // Helmsman names that come through Submit have no characters below 0x20, so they
                // cannot contain a tab or newline that would break the columns.
                sb.Append((r.Helmsman ?? "")).Append('\t');
                sb.Append(r.SamplesObserved.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(r.SamplesRecorded.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append((r.Tier > 0 ? r.Tier : 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            // Written the same atomic way as the export, so a crash in the middle of a write
            // leaves the previous state file intact.
            WriteAtomic(StatePath, sb.ToString());
        }

        // ----- identity and sanitising ----

        // "Name(Clone)" -> "Name".
        public static string CleanPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            // Every occurrence is removed, then the result is trimmed: "Karve(Clone)" becomes
            // "Karve", and "(Clone)" alone becomes "", which callers reject.
            return name.Replace("(Clone)", "").Trim();
        }

        // The name is client-reported, so control characters are stripped and
        // the length is bounded. Null when nothing printable survives.
        private static string SanitizeHelmsman(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Only characters below 0x20 are dropped; DEL and everything above are kept.
                if (c >= 0x20)
                    sb.Append(c);
            }

            string clean = sb.ToString().Trim();
            if (clean.Length == 0)
                return null;
            // Trimming happens both before and after the cut, so " \tAnna \n" becomes "Anna" and a
            // name cut right after a space ends without it.
            if (clean.Length > MaxHelmsmanLength)
                clean = clean.Substring(0, MaxHelmsmanLength).Trim();
            return clean.Length > 0 ? clean : null;
        }
    }
}
