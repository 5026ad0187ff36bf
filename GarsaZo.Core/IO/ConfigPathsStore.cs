/*
 * Reads and writes the "percorsi" object of a JSON config file, which maps a game id to its
 * folder. It works by regular expressions over the raw text rather than a JSON parser, so the rest
 * of the file keeps its form. GetPercorso looks up one id directly. SetPercorso loads every pair
 * through ReadAllPercorsi, changes one, rebuilds the block with BuildPercorsiJson, and splices it
 * back into the text. Escape and Unescape handle only backslashes and double quotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Lettura/scrittura della sezione percorsi in config.json (gioco_id -> cartella gioco)
    /// </summary>
    public static class ConfigPathsStore
    {
        /// <summary>
        /// Returns null when the path or id is empty, the file or section or key is missing, or the
        /// stored value is blank. The id is matched case-insensitively as a literal, and read
        /// errors propagate.
        /// </summary>
        public static string GetPercorso(string configPath, string giocoId)
        {
            if (string.IsNullOrEmpty(configPath) || string.IsNullOrEmpty(giocoId) || !File.Exists(configPath)) return null;
            string json = File.ReadAllText(configPath, Encoding.UTF8);
            // The section body runs up to the first closing brace outside a quoted string, so
            // "percorsi" must hold only flat string pairs.
            Match sec = Regex.Match(json, "\"percorsi\"\\s*:\\s*\\{((?:\"(?:\\\\.|[^\"\\\\])*\"|[^}\"])*)\\}", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!sec.Success) return null;
            // Regex.Escape keeps ids containing characters such as "." or "+" from being read as
            // pattern syntax.
            Match m = Regex.Match(sec.Groups[1].Value, "\"" + Regex.Escape(giocoId) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string dir = Unescape(m.Groups[1].Value);
            return string.IsNullOrWhiteSpace(dir) ? null : dir;
        }

        /// <summary>
        /// An empty or null percorso removes the entry, and an empty config path or id does
        /// nothing. The config folder is created if needed.
        /// </summary>
        public static void SetPercorso(string configPath, string giocoId, string percorso)
        {
            if (string.IsNullOrEmpty(configPath) || string.IsNullOrEmpty(giocoId)) return;
            string json = "";
            string dirCfg = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dirCfg) && !Directory.Exists(dirCfg)) Directory.CreateDirectory(dirCfg);
            if (File.Exists(configPath)) json = File.ReadAllText(configPath, Encoding.UTF8);

            // The whole map is rewritten, so keys that differ only in case collapse into one and
            // the pair order follows the dictionary.
            var map = ReadAllPercorsi(json);
            if (string.IsNullOrEmpty(percorso)) map.Remove(giocoId);
            else map[giocoId] = percorso;

            string percorsiBlock = BuildPercorsiJson(map);
            // There are three cases: an empty file becomes a new object, an existing section is
            // replaced in place, and otherwise the block is inserted before the last closing
            // brace.
            if (string.IsNullOrWhiteSpace(json))
                json = "{\r\n  " + percorsiBlock + "\r\n}\r\n";
            else if (Regex.IsMatch(json, "\"percorsi\"\\s*:", RegexOptions.IgnoreCase))
                json = Regex.Replace(json, "\"percorsi\"\\s*:\\s*\\{(?:\"(?:\\\\.|[^\"\\\\])*\"|[^}\"])*\\}", percorsiBlock, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            else
            {
                // With no section present, the block goes after a comma just before the final "}",
                // and text after that brace is dropped.
                int lastBrace = json.LastIndexOf('}');
                if (lastBrace >= 0)
                    json = json.Substring(0, lastBrace).TrimEnd() + ",\r\n  " + percorsiBlock + "\r\n}\r\n";
                else
                    json = "{\r\n  " + percorsiBlock + "\r\n}\r\n";
            }
            // Written as UTF-8 without a byte order mark, matching ConfigSessionStore.
            File.WriteAllText(configPath, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns a case-insensitive map, empty for empty text or a missing section. When keys
        /// repeat, the later pair wins, and values are unescaped.
        /// </summary>
        public static Dictionary<string, string> ReadAllPercorsi(string configJson)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(configJson)) return result;
            Match sec = Regex.Match(configJson, "\"percorsi\"\\s*:\\s*\\{((?:\"(?:\\\\.|[^\"\\\\])*\"|[^}\"])*)\\}", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!sec.Success) return result;
            foreach (Match m in Regex.Matches(sec.Groups[1].Value, "\"([^\"]+)\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\""))
                result[m.Groups[1].Value] = Unescape(m.Groups[2].Value);
            return result;
        }

        /// <summary>
        /// Builds the block indented for the second level. The pair {"g1": "C:\Giochi"} comes out
        /// as "percorsi": {, then a new line with "g1": "C:\\Giochi", then the closing brace; an
        /// empty map gives "percorsi": {}.
        /// </summary>
        private static string BuildPercorsiJson(Dictionary<string, string> map)
        {
            var sb = new StringBuilder();
            sb.Append("\"percorsi\": {");
            bool first = true;
            foreach (var kv in map)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\r\n    \"").Append(Escape(kv.Key)).Append("\": \"").Append(Escape(kv.Value)).Append("\"");
            }
            if (map.Count > 0) sb.Append("\r\n  ");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        private static string Escape(string s)
        {
            if (s == null) s = "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Only the two escapes that Escape writes are undone; any other escape such as \n is left
        /// as written.
        /// </summary>
        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
