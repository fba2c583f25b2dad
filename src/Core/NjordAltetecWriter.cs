/*
 * Splits a list of keyed rows across one or more pretty-printed JSON files, keeping each file
 * within a rough size budget based on each row's estimated width. Callers build Row objects whose
 * field values are already JSON text, plus optional LeaderEntry lists that BuildLeaders turns into
 * a top-three block. WriteParts packs the rows with Partition and builds each file with BuildPart,
 * which repeats the same header (schema, time, part N of M, write interval), the extra top-level
 * text and the leaders block in every part. Each file goes through the export's WriteAtomic, and
 * afterwards higher-numbered leftovers from an earlier, larger run are deleted. All encoding
 * relies on the export class's JsonString, Num and NumD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Njord.Core
{
    // ============================================================================
    //  Pretty-printed multi-file JSON output for AlteTec.
    // ----------------------------------------------------------------------------
    // Rows are packed into parts by rendered width; each part carries the same
    // header, an optional leaders block and its share of the collection.
    // ============================================================================
    public static class NjordAltetecWriter
    {
        // Rendered-width budget per part.
        public const int DefaultRowBudget = 2600;

        // Highest part number swept when clearing stale parts.
        private const int MaxParts = 64;

        // Build the _leaders block: the top three entries per field, ranked by
        // value, highest first.
        public static string BuildLeaders(
            Dictionary<string, List<LeaderEntry>> byField)
        {
            var sb = new StringBuilder(256);
            sb.Append("{");

            // Fields are sorted by ordinal order so the block comes out the same way on every
            // write.
            var fields = new List<string>(byField.Keys);
            fields.Sort(StringComparer.Ordinal);

            bool first = true;
            foreach (string field in fields)
            {
                List<LeaderEntry> all = byField[field];
                // A field with no entries is left out entirely; if every field is empty, the
                // result is "{}".
                if (all == null || all.Count == 0)
                    continue;

                // This sorts the caller's list in place, highest value first; List.Sort is not
                // stable, so entries with equal values may come out in any order.
                all.Sort((a, b) => b.Value.CompareTo(a.Value));

                sb.Append(first ? "\n" : ",\n");
                first = false;

                sb.Append("    ").Append(NjordAltetecExport.JsonString(field)).Append(": [");

                // Fewer than three entries are written as they are: with two entries, two objects.
                int top = Math.Min(3, all.Count);
                for (int i = 0; i < top; i++)
                {
                    LeaderEntry e = all[i];
                    sb.Append(i == 0 ? "\n" : ",\n");
                    sb.Append("      {\"name\": ")
                      .Append(string.IsNullOrEmpty(e.Name) ? "null" : NjordAltetecExport.JsonString(e.Name))
                      .Append(", \"player_id\": ").Append(e.PlayerId.ToString(CultureInfo.InvariantCulture))
                      .Append(", \"value\": ").Append(NjordAltetecExport.NumD(e.Value))
                      .Append('}');
                }

                sb.Append("\n    ]");
            }

            // The closing brace is indented to sit at the two-space level where BuildPart inserts
            // this block.
            sb.Append(first ? "}" : "\n  }");
            return sb.ToString();
        }

        // Write every part, then clear any stale higher-numbered files so a shrink
        // in the record set cannot leave ghost records behind. A single file when count <= budget.
        public static void WriteParts(string baseName, string collectionName,
            List<Row> rows, string leadersJson, string extraTopLevelJson, int rowBudget)
        {
            // A budget below 200 falls back to 2600, so a zero or tiny budget does not split the
            // rows into one file each.
            if (rowBudget < 200)
                rowBudget = DefaultRowBudget;

            List<List<Row>> parts = Partition(rows, rowBudget);

            for (int i = 0; i < parts.Count; i++)
            {
                // Part 1 keeps the plain base name, so a set that fits in one part is a single
                // file without a suffix.
                string path = Path.Combine(NjordAltetecExport.Folder, FileNameFor(baseName, i + 1));
                string json = BuildPart(collectionName, parts[i], leadersJson, extraTopLevelJson,
                    i + 1, parts.Count);
                NjordAltetecExport.WriteAtomic(path, json);
            }

            // Sweep parts beyond the current count, stopping a few misses past the end.
            for (int stale = parts.Count + 1; stale <= MaxParts; stale++)
            {
                string path = Path.Combine(NjordAltetecExport.Folder, FileNameFor(baseName, stale));
                try
                {
                    // Deletion continues past gaps in the numbering, but stops once a number more
                    // than four past the current count is missing; with 2 parts, a missing _7 ends
                    // the sweep.
                    if (File.Exists(path)) File.Delete(path);
                    else if (stale > parts.Count + 4) break;
                }
                catch (Exception) { /* best effort */ }
            }
        }

        private static string FileNameFor(string baseName, int part)
        {
            // Numbering starts at 2 for the suffixed files: "boats" gives boats.json,
            // boats_2.json, boats_3.json, and so on.
            return part <= 1 ? baseName + ".json"
                             : baseName + "_" + part.ToString(CultureInfo.InvariantCulture) + ".json";
        }

        // Greedy packing by rendered width; always returns at least one part.
        private static List<List<Row>> Partition(List<Row> rows, int budget)
        {
            var chunks = new List<List<Row>>();
            var current = new List<Row>();
            int width = 0;

            foreach (Row r in rows)
            {
                // A row is never split and a part is never left empty, so a row wider than the
                // budget gets a part to itself; with budget 2600 and widths 1000, 1000, 1000, the
                // parts hold 2 rows and 1 row.
                if (current.Count > 0 && width + r.Width > budget)
                {
                    chunks.Add(current);
                    current = new List<Row>();
                    width = 0;
                }
                current.Add(r);
                width += r.Width;
            }

            // An empty row list still gives one empty part, so a file with an empty collection is
            // always written.
            if (current.Count > 0 || chunks.Count == 0)
                chunks.Add(current);
            return chunks;
        }

        private static string BuildPart(string collectionName, List<Row> rows,
            string leadersJson, string extraTopLevelJson, int part, int partOf)
        {
            var sb = new StringBuilder(1024);
            float interval = NjordConfig.Altetec_WriteInterval != null
                ? NjordConfig.Altetec_WriteInterval.Value : 60f;

            sb.Append("{\n");
            sb.Append($"  \"schema_version\": {NjordAltetecExport.SchemaVersion.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append($"  \"generated_at\": {NjordAltetecExport.JsonString(NjordAltetecExport.Iso(DateTime.UtcNow))},\n");
            sb.Append($"  \"source\": {NjordAltetecExport.JsonString("Njord 2.0.7")},\n");
            sb.Append($"  \"part\": {part.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append($"  \"part_of\": {partOf.ToString(CultureInfo.InvariantCulture)},\n");
            sb.Append("  \"intervals\": {\n");
            sb.Append($"    \"write_seconds\": {NjordAltetecExport.Num(interval)}\n");
            sb.Append("  },\n");

            // This text is added as is, between the header and the collection, so it must bring
            // its own indentation and a trailing ",\n".
            if (!string.IsNullOrEmpty(extraTopLevelJson))
                sb.Append(extraTopLevelJson);

            // The same leaders block goes into every part, under the key "<collection>_leaders".
            if (!string.IsNullOrEmpty(leadersJson))
            {
                sb.Append("  ").Append(NjordAltetecExport.JsonString(collectionName + "_leaders")).Append(": ")
                  .Append(leadersJson).Append(",\n");
            }

            sb.Append("  ").Append(NjordAltetecExport.JsonString(collectionName)).Append(": {");
            for (int i = 0; i < rows.Count; i++)
            {
                sb.Append(i == 0 ? "\n" : ",\n");
                rows[i].AppendPretty(sb, "    ");
            }
            // An empty part prints its collection as {}.
            sb.Append(rows.Count == 0 ? "}" : "\n  }");

            sb.Append("\n}\n");
            return sb.ToString();
        }

        // One entry: its JSON object broken out by field so the packer can
        // estimate the rendered width without building the string.
        public sealed class Row
        {
            public readonly string Key;
            public readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// -1 means the width is not cached yet; Add resets it because a new field changes the
            /// width.
            /// </summary>
            private int _width = -1;

            public Row(string key) { Key = key; }

            /// <summary>
            /// Returns the row itself so calls can be chained; the value is added as raw JSON text,
            /// so it must already be encoded, for example with Num or JsonString.
            /// </summary>
            public Row Add(string name, string jsonValue)
            {
                Fields.Add(new KeyValuePair<string, string>(name, jsonValue));
                _width = -1;
                return this;
            }

            // Approximate rendered width, cached until a field is added.
            public int Width
            {
                get
                {
                    if (_width >= 0) return _width;
                    // This is an estimate, not the exact output length: key "abc" with one field
                    // "x" set to "12" gives 10 + 3 + (1 + 3 + 2 + 1) = 20.
                    int w = 10 + Key.Length;
                    foreach (var kv in Fields)
                        w += kv.Key.Length + 3 + kv.Value.Length + 1;
                    _width = w;
                    return w;
                }
            }

            public void AppendPretty(StringBuilder sb, string indent)
            {
                sb.Append(indent).Append(NjordAltetecExport.JsonString(Key)).Append(": {\n");
                for (int i = 0; i < Fields.Count; i++)
                {
                    // Field values are copied in without any escaping or checking; keys are
                    // escaped with JsonString.
                    sb.Append(indent).Append("  ")
                      .Append(NjordAltetecExport.JsonString(Fields[i].Key))
                      .Append(": ").Append(Fields[i].Value);
                    sb.Append(i == Fields.Count - 1 ? "\n" : ",\n");
                }
                sb.Append(indent).Append('}');
            }
        }

        // A leader: who achieved the value, and the value itself.
        public sealed class LeaderEntry
        {
            /// <summary>
            /// A null or empty Name is written as null; Value is formatted with NumD, so NaN or
            /// infinity also becomes null.
            /// </summary>
            public string Name;
            public long PlayerId;
            public double Value;
        }
    }
}
