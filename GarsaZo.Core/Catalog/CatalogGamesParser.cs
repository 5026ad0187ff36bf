/*
 * Pulls only id, nome and edizione out of catalog JSON text with regular expressions, without a
 * full parse. Each match is an object whose first key is "id", paired with the nearest "nome"
 * after it. Edizione is then looked up in a bounded window that starts where the match starts.
 * Escaped quotes and backslashes in nome and edizione are unescaped; the id is taken exactly as
 * written.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.Catalog {
    public sealed class CatalogGameSummary {
        public string Id { get; set; }
        public string Nome { get; set; }
        public string Edizione { get; set; }
    }

    /// <summary>
    /// Estrae id/nome/edizione da catalog.json (vedi anche
    /// <see cref="CatalogDocumentLoader.Parse"/> che parsa l'intero documento).
    /// </summary>
    public static class CatalogGamesParser {
        public static CatalogGameSummary[] ParseGames(string json) {
            List<CatalogGameSummary> games = new List<CatalogGameSummary>();
            if (string.IsNullOrEmpty(json)) return games.ToArray();
            foreach (Match m in Regex.Matches(json,
                       "\\{\\s*\"id\"\\s*:\\s*\"([^\"]+)\"[\\s\\S]*?\"nome\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                       RegexOptions.IgnoreCase)) {
                string id = m.Groups[1].Value;
                string nome = Unescape(m.Groups[2].Value);
                string ed = "";
                int from = m.Index;
                // "edizione" is searched only within 800 characters from the match start, and
                // before the next game's match, and stays "" if it is not found there.
                Match next = m.NextMatch();
                // Example: with a match at index 1000 and the next one at 1500, the search covers
                // 1000–1500; with the next one at 2500, it covers 1000–1800.
                int to = Math.Min(next.Success ? next.Index : json.Length, from + 800);
                Match ed2 = Regex.Match(json.Substring(from, to - from),
                    "\"edizione\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
                if (ed2.Success) ed = Unescape(ed2.Groups[1].Value);
                games.Add(new CatalogGameSummary { Id = id, Nome = nome, Edizione = ed });
            }
            return games.ToArray();
        }

        public static CatalogGameSummary[] LoadFromFile(string path) {
            // ParseGames returns an empty array when it is given null or empty text.
            return ParseGames(CatalogFileStore.TryReadRaw(path));
        }

        private static string Unescape(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
