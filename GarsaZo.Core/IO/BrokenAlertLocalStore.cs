/*
 * Records on this machine which broken-patch reports have already been sent, with one key per game
 * id and version, kept as a string array under one property of a JSON config file. IsSent and
 * MarkSent both build the key with MakeKey and read the current array through ReadKeys. MarkSent
 * then rewrites only that array inside the file text by regex, leaving the other properties as
 * they were, and creates the folder or the file when they are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Traccia sul PC locale quali segnalazioni di patch rotta sono gia' state inviate:
    /// stesso gioco + stessa versione.
    /// Persistito in config.json alla chiave "avvisi_rotta_inviati" (array di stringhe id|versione).
    /// </summary>
    public static class BrokenAlertLocalStore
    {
        public const string PrefKey = "avvisi_rotta_inviati";

        /// <summary>
        /// The game id is trimmed and lower-cased, but the version is kept exactly as given: ("
        /// Aniimo ", "1.2") gives "aniimo|1.2". A blank id yields "", which both callers treat as
        /// "no key". A null version concatenates as empty, giving "aniimo|".
        /// </summary>
        public static string MakeKey(string gameId, string version)
        {
            string gid = (gameId ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(gid)) return "";
            return gid + "|" + version;
        }

        public static bool IsSent(string configPath, string gameId, string version)
        {
            string key = MakeKey(gameId, version);
            if (string.IsNullOrEmpty(key)) return false;
            foreach (string k in ReadKeys(configPath))
            {
                // The comparison is ordinal, so "1.2" and "1.2 " or a different letter case count
                // as different versions.
                if (string.Equals(k, key, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static void MarkSent(string configPath, string gameId, string version)
        {
            string key = MakeKey(gameId, version);
            if (string.IsNullOrEmpty(key)) return;

            // The stored list is rebuilt without empty or repeated entries before the new key is
            // appended, so every write also removes duplicates already in the file.
            var list = new List<string>();
            foreach (string k in ReadKeys(configPath))
            {
                if (!string.IsNullOrEmpty(k) && !list.Contains(k)) list.Add(k);
            }
            if (!list.Contains(key)) list.Add(key);
            WriteKeys(configPath, list);
        }

        public static string[] ReadKeys(string configPath)
        {
            // A missing path, a file that cannot be read, or a file without the array all return
            // an empty array, so a damaged config reads as "nothing sent yet".
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
                return new string[0];
            string json;
            try { json = File.ReadAllText(configPath, Encoding.UTF8); }
            catch { return new string[0]; }

            // The property name is matched case-insensitively, and the group captures the raw text
            // between the array's brackets. The inner regex below then takes each quoted item,
            // allowing backslash-escaped characters inside it.
            Match m = Regex.Match(
                json,
                "\"" + PrefKey + "\"\\s*:\\s*\\[([^\\]]*)\\]",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return new string[0];

            var list = new List<string>();
            foreach (Match item in Regex.Matches(m.Groups[1].Value, "\"((?:\\\\.|[^\"\\\\])*)\""))
            {
                string val = Unescape(item.Groups[1].Value);
                if (!string.IsNullOrEmpty(val)) list.Add(val);
            }
            return list.ToArray();
        }

        private static void WriteKeys(string configPath, IList<string> keys)
        {
            if (string.IsNullOrEmpty(configPath)) return;
            string folder = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Builds the whole property text, for example "avvisi_rotta_inviati": ["aniimo|1.2",
            // "farever|0.3"], which then replaces or extends the file content.
            var sb = new StringBuilder();
            sb.Append('"').Append(PrefKey).Append("\": [");
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(JsonStr(keys[i]));
            }
            sb.Append(']');
            string replacement = sb.ToString();

            string json = File.Exists(configPath) ? File.ReadAllText(configPath, Encoding.UTF8) : "";
            // An empty file becomes a new object holding an empty "percorsi" object plus the
            // array. If the property already exists, its array is replaced in place. Otherwise the
            // property is inserted before the last closing brace with a leading comma, so { "a": 1
            // } becomes { "a": 1, "avvisi_rotta_inviati": [...] }.
            if (string.IsNullOrWhiteSpace(json))
            {
                json = "{\r\n  \"percorsi\": {},\r\n  " + replacement + "\r\n}\r\n";
            }
            else if (Regex.IsMatch(json, "\"" + PrefKey + "\"\\s*:", RegexOptions.IgnoreCase))
            {
                json = Regex.Replace(
                    json,
                    "\"" + PrefKey + "\"\\s*:\\s*\\[[^\\]]*\\]",
                    replacement,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            else
            {
                int close = json.LastIndexOf('}');
                if (close >= 0)
                    json = json.Substring(0, close).TrimEnd() + ",\r\n  " + replacement + "\r\n}\r\n";
                else
                    json = "{\r\n  " + replacement + "\r\n}\r\n";
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(configPath, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Turns back only escaped quotes and backslashes. Other JSON escape sequences stay as
        /// written.
        /// </summary>
        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Escapes backslashes before quotes, so the backslashes added for quotes are not doubled
        /// again.
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
