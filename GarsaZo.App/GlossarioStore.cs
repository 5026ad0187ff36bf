/*
 * Loads glossary CSV text that is embedded as an assembly resource and turns it into GlossarioVoce
 * entries. ReadCsv returns the raw text or null. Parse accepts null and returns an empty list, so
 * callers can chain Parse(ReadCsv(name)) without checks. SplitCsvLine is the per-line field
 * splitter that Parse relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GarsaZo.Core.Catalog;

namespace GarsaZo.App
{
    internal static class GlossarioStore
    {
        public static string ReadCsv(string fileName)
        {
            // Path.GetFileName strips any directory part, so "a/b.csv" becomes "b.csv". Only a
            // bare name ending in .csv, in any case, reaches the resource lookup; anything else
            // returns null.
            var safe = Path.GetFileName(fileName ?? "");
            if (string.IsNullOrEmpty(safe) || !safe.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return null;
            var res = "GarsaZo.App.glossario." + safe;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
            {
                if (s == null) return null;
                using (var r = new StreamReader(s))
                {
                    var t = r.ReadToEnd();
                    // Drops a leading byte-order mark so that the first header cell does not carry
                    // it.
                    if (t.Length > 0 && t[0] == '\ufeff') t = t.Substring(1);
                    return t;
                }
            }
        }

        public static List<GlossarioVoce> Parse(string csv)
        {
            var list = new List<GlossarioVoce>();
            if (string.IsNullOrWhiteSpace(csv)) return list;
            // CRLF and lone CR are turned into LF before splitting. The first line is a header and
            // is skipped, so text with a single line gives no entries.
            var lines = csv.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' });
            if (lines.Length < 2) return list;
            for (int i = 1; i < lines.Length; i++)
            {
                var ln = lines[i].Trim();
                if (ln.Length == 0) continue;
                var f = SplitCsvLine(ln);
                // Lines with fewer than two fields are dropped. A third field becomes categoria,
                // and any further fields are ignored.
                if (f.Length < 2) continue;
                list.Add(new GlossarioVoce
                {
                    italiano = f[0].Trim(),
                    inglese = f.Length > 1 ? f[1].Trim() : "",
                    categoria = f.Length > 2 ? f[2].Trim() : ""
                });
            }
            return list;
        }

        private static string[] SplitCsvLine(string line)
        {
            var list = new List<string>();
            var cur = new System.Text.StringBuilder();
            // q is true while inside quotes, where commas are kept and a doubled quote emits one
            // literal quote. For example, "a ""b"",c" gives the single field a "b",c.
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    if (q && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else q = !q;
                }
                else if (c == ',' && !q) { list.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field is added after the loop, so a trailing comma yields a trailing empty
            // field.
            list.Add(cur.ToString());
            return list.ToArray();
        }
    }
}
