/*
 * Reads a game's installed version by running the catalog's regex over a UTF-8 text file in the
 * install root; a missing argument, a missing file, a read error or a failed match all give null.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.Games {
    public static class GameVersionReader {
        public static string ReadFromFile(string radice, string percorsoRel, string cerca) {
            if (string.IsNullOrEmpty(radice) || string.IsNullOrEmpty(percorsoRel) || string.IsNullOrEmpty(cerca)) {
                return null;
            }
            string file = Path.Combine(radice, percorsoRel);
            if (!File.Exists(file)) return null;
            string txt;
            try {
                txt = File.ReadAllText(file, System.Text.Encoding.UTF8);
            } catch { return null; }
            Match m = Regex.Match(txt, cerca);
            if (!m.Success) return null;
            // Groups.Count includes the whole match, so a count above 1 means a capture group:
            // "Version=(\d+\.\d+)" on "Version=1.4" returns "1.4".
            return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
        }
    }
}
