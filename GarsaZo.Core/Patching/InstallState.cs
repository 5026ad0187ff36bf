/*
 * Stores the per-game install record as indented JSON text built by hand, and reads it back with
 * regular expressions instead of a JSON parser. Write lays out top-level strings, two record
 * arrays and a trailing "motore" object. TryRead pulls each string by key from anywhere in the
 * text, each array through ReadRecords, and the engine fields from a short window after "motore".
 * Reader and writer share key names and layout: strings escaped by J are unescaped by Str, and
 * numbers that are missing on read come back as 0.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Stato locale di installazione, salvato come JSON (UTF-8 senza BOM).
    /// </summary>
    public sealed class InstallState
    {
        public string Gioco { get; set; }
        public string Lingua { get; set; }
        public string Versione { get; set; }
        public string Radice { get; set; }
        public string Data { get; set; }
        public string VersioneGioco { get; set; }
        /// <summary>
        /// Uninstall deletes the paths in File and passes Modificati to
        /// PatchUninstall.RestoreModificati when no engine-specific branch applies.
        /// </summary>
        public PatchFileRecord[] File { get; set; }
        public PatchFileRecord[] Modificati { get; set; }
        /// <summary>
        /// Engine fields are copied from the catalog at install time, so the farever_slot uninstall
        /// gets its header size and data offset from here. Numeric fields are 0 when absent.
        /// </summary>
        public string MotoreTipo { get; set; }
        public long MotoreHeaderSize { get; set; }
        public long MotoreDataOfs { get; set; }
        public int MotoreSlotSize { get; set; }
        public string MotoreFile { get; set; }
    }

    public static class InstallStateStore
    {
        /// <summary>
        /// The path comes from ReleaseIntegrity. Exists, Delete and TryRead treat a null or empty
        /// path as "no state file".
        /// </summary>
        public static string PathFor(string statoDir, string giocoId)
        {
            return ReleaseIntegrity.StateFilePath(statoDir, giocoId);
        }

        public static bool Exists(string statoDir, string giocoId)
        {
            string p = PathFor(statoDir, giocoId);
            return !string.IsNullOrEmpty(p) && File.Exists(p);
        }

        public static void Delete(string statoDir, string giocoId)
        {
            string p = PathFor(statoDir, giocoId);
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p);
        }

        /// <summary>
        /// Returns null when there is no state file. Otherwise File and Modificati are never null,
        /// because ReadRecords returns an empty array when a key is missing.
        /// </summary>
        public static InstallState TryRead(string statoDir, string giocoId)
        {
            string p = PathFor(statoDir, giocoId);
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return null;
            string raw = File.ReadAllText(p, Encoding.UTF8);
            InstallState s = new InstallState
            {
                Gioco = Str(raw, "gioco"),
                Lingua = Str(raw, "lingua"),
                Versione = Str(raw, "versione"),
                Radice = Str(raw, "radice"),
                Data = Str(raw, "data"),
                VersioneGioco = Str(raw, "versione_gioco"),
                File = ReadRecords(raw, "file"),
                Modificati = ReadRecords(raw, "modificati")
            };
            // Engine fields are searched only in the 400 characters starting at the "motore" key,
            // so they must follow it closely, as Write places them. Math.Min keeps the substring
            // inside the text when fewer characters remain.
            int idx = raw.IndexOf("\"motore\"", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                string tail = raw.Substring(idx, Math.Min(400, raw.Length - idx));
                s.MotoreTipo = Str(tail, "tipo");
                s.MotoreFile = Str(tail, "file");
                long hs, db;
                // Num returns "0" for a missing key and TryParse leaves 0 on failure, so absent,
                // malformed or out-of-range values, such as a slot_size beyond int, all end up as
                // 0.
                long.TryParse(Num(tail, "header_size"), out hs);
                long.TryParse(Num(tail, "data_ofs"), out db);
                int ss;
                int.TryParse(Num(tail, "slot_size"), out ss);
                s.MotoreHeaderSize = hs; s.MotoreDataOfs = db; s.MotoreSlotSize = ss;
            }
            return s;
        }

        public static void Write(string statoDir, InstallState state)
        {
            // Gioco is required because it selects the state file path.
            if (state == null || string.IsNullOrEmpty(state.Gioco)) throw new ArgumentException("state");
            Directory.CreateDirectory(statoDir);
            string p = PathFor(statoDir, state.Gioco);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\r\n");
            sb.Append("    \"gioco\":  ").Append(J(state.Gioco)).Append(",\r\n");
            sb.Append("    \"lingua\":  ").Append(J(state.Lingua)).Append(",\r\n");
            sb.Append("    \"versione\":  ").Append(J(state.Versione)).Append(",\r\n");
            sb.Append("    \"radice\":  ").Append(J(state.Radice)).Append(",\r\n");
            // A missing Data is replaced with the current local time in the sortable "s" format.
            sb.Append("    \"data\":  ").Append(J(state.Data ?? DateTime.Now.ToString("s"))).Append(",\r\n");
            sb.Append("    \"versione_gioco\":  ").Append(J(state.VersioneGioco)).Append(",\r\n");
            sb.Append("    \"file\":  ").Append(WriteRecords(state.File)).Append(",\r\n");
            sb.Append("    \"modificati\":  ").Append(WriteRecords(state.Modificati)).Append(",\r\n");
            sb.Append("    \"backup\":  null,\r\n");
            sb.Append("    \"ripristino\":  null,\r\n");
            sb.Append("    \"motore\":  {\r\n");
            // tipo is always written, even as null. file is written only when non-empty. The three
            // numbers are written together when any of them is non-zero, and when all are zero
            // they are omitted and read back as 0 anyway.
            sb.Append("                   \"tipo\":  ").Append(J(state.MotoreTipo));
            if (!string.IsNullOrEmpty(state.MotoreFile))
                sb.Append(",\r\n                   \"file\":  ").Append(J(state.MotoreFile));
            if (state.MotoreHeaderSize != 0L || state.MotoreDataOfs != 0L || state.MotoreSlotSize != 0)
            {
                sb.Append(",\r\n                   \"header_size\":  ").Append(state.MotoreHeaderSize);
                sb.Append(",\r\n                   \"data_ofs\":  ").Append(state.MotoreDataOfs);
                sb.Append(",\r\n                   \"slot_size\":  ").Append(state.MotoreSlotSize);
            }
            sb.Append("\r\n               }\r\n");
            sb.Append("}\r\n");
            // UTF-8 without a BOM, replacing the whole file on each call.
            File.WriteAllText(p, sb.ToString(), new UTF8Encoding(false));
        }

        private static string WriteRecords(PatchFileRecord[] recs)
        {
            // A null or empty array is written as empty brackets, which ReadRecords turns into an
            // empty array.
            if (recs == null || recs.Length == 0) return "[\r\n                     ]";
            StringBuilder sb = new StringBuilder();
            sb.Append("[\r\n");
            for (int i = 0; i < recs.Length; i++)
            {
                PatchFileRecord r = recs[i];
                if (i > 0) sb.Append(",\r\n");
                sb.Append("                        {\r\n");
                sb.Append("                            \"percorso\":  ").Append(J(r.Percorso)).Append(",\r\n");
                sb.Append("                            \"relativo\":  ").Append(J(r.Relativo)).Append(",\r\n");
                sb.Append("                            \"sha256\":  ").Append(J(r.Sha256)).Append(",\r\n");
                sb.Append("                            \"dimensione\":  ").Append(r.Dimensione).Append(",\r\n");
                // Dimensione and Modificato are bare numbers so that Num can match them. backup
                // appears only when set and otherwise reads back as null.
                sb.Append("                            \"modificato\":  ").Append(r.Modificato);
                if (!string.IsNullOrEmpty(r.Backup))
                    sb.Append(",\r\n                            \"backup\":  ").Append(J(r.Backup));
                sb.Append("\r\n                        }");
            }
            sb.Append("\r\n                     ]");
            return sb.ToString();
        }

        private static string J(string s)
        {
            // A null becomes the bare JSON literal null, which Str cannot match because it
            // requires a quoted value, so null reads back as null. Only backslash and double quote
            // are escaped.
            if (s == null) return "null";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Str(string raw, string key)
        {
            // The key is matched with its closing quote, case-insensitively, so "data" does not
            // match "data_ofs". The value group allows backslash escapes, so an escaped quote does
            // not end the value. The first match in the text wins.
            Match m = Regex.Match(raw, "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // Reverses J: escaped quotes first, then doubled backslashes.
            return m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static string Num(string raw, string key)
        {
            // Accepts an optional minus followed by digits. A null or quoted value gives "0".
            Match m = Regex.Match(raw, "\"" + key + "\"\\s*:\\s*(-?\\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) return "0";
            return m.Groups[1].Value;
        }

        private static PatchFileRecord[] ReadRecords(string raw, string arrayKey)
        {
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(arrayKey)) return new PatchFileRecord[0];
            // Takes the text up to the first ']' after the key that is not inside a quoted string.
            // Each record is then the text between one '{' and the next '}' outside a string,
            // which relies on the flat records WriteRecords emits.
            Match m = Regex.Match(raw, "\"" + arrayKey + "\"\\s*:\\s*\\[((?:\"(?:\\\\.|[^\"\\\\])*\"|[^\"\\]])*)\\]",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return new PatchFileRecord[0];
            string body = m.Groups[1].Value;
            List<PatchFileRecord> list = new List<PatchFileRecord>();
            foreach (Match item in Regex.Matches(body, @"\{((?:""(?:\\.|[^""\\])*""|[^}""])*)\}"))
            {
                string one = item.Groups[1].Value;
                // The record body is wrapped in braces again for Str and Num. Records without a
                // percorso are dropped.
                string p = Str("{" + one + "}", "percorso");
                if (string.IsNullOrEmpty(p)) continue;
                long size = 0, mt = 0;
                long.TryParse(Num("{" + one + "}", "dimensione"), out size);
                long.TryParse(Num("{" + one + "}", "modificato"), out mt);
                list.Add(new PatchFileRecord
                {
                    Percorso = p,
                    Relativo = Str("{" + one + "}", "relativo"),
                    Sha256 = Str("{" + one + "}", "sha256"),
                    Dimensione = size,
                    Modificato = mt,
                    Backup = Str("{" + one + "}", "backup")
                });
            }
            return list.ToArray();
        }
    }
}
