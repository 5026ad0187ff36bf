/*
 * Keeps the signed-in account in the "sessione" object of the config file, again by regular
 * expressions over the raw text. ReadSession returns an empty session when the file is missing or
 * unreadable, and ParseSession pulls the three strings and the admin flag from the section.
 * WriteSession serialises a session into a block and splices it in the same three ways as
 * ConfigPathsStore. A brand-new file also gets an empty "percorsi" object. JsonStr and Unescape
 * are a matched pair covering quotes, backslashes, CR, LF and tab.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Sessione persistente nel config.json (sezione "sessione")
    /// </summary>
    public sealed class AccountSession
    {
        public string Token { get; set; }
        public string Email { get; set; }
        public bool Admin { get; set; }
        public string Nickname { get; set; }

        /// <summary>
        /// The strings start empty rather than null, and Admin starts false, which is the same
        /// state an absent section parses to.
        /// </summary>
        public AccountSession()
        {
            Token = "";
            Email = "";
            Nickname = "";
        }
    }

    public static class ConfigSessionStore
    {
        /// <summary>
        /// Never returns null; a missing path or any read exception yields an empty session.
        /// </summary>
        public static AccountSession ReadSession(string configPath)
        {
            var s = new AccountSession();
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return s;
            string json;
            try { json = File.ReadAllText(configPath, Encoding.UTF8); }
            catch { return s; }
            return ParseSession(json);
        }

        /// <summary>
        /// Missing keys give empty strings, and a missing admin flag gives false. The flag counts
        /// only as a bare true or false, so a quoted "true" leaves Admin false.
        /// </summary>
        public static AccountSession ParseSession(string configJson)
        {
            var s = new AccountSession();
            if (string.IsNullOrEmpty(configJson)) return s;
            // Like "percorsi", the section body ends at the first closing brace outside a quoted
            // string, so it must stay a flat object.
            Match sec = Regex.Match(configJson, "\"sessione\"\\s*:\\s*\\{((?:\"(?:\\\\.|[^\"\\\\])*\"|[^}\"])*)\\}", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!sec.Success) return s;
            string body = sec.Groups[1].Value;
            // Keys are matched case-insensitively, and the first occurrence in the section body
            // wins.
            s.Token = ExtractString(body, "token");
            s.Email = ExtractString(body, "email");
            s.Nickname = ExtractString(body, "nickname");
            Match adm = Regex.Match(body, "\"admin\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            if (adm.Success) s.Admin = adm.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            return s;
        }

        /// <summary>
        /// A null session is written as an empty one, clearing the stored token. Unlike
        /// ReadSession, read and write errors propagate to the caller.
        /// </summary>
        public static void WriteSession(string configPath, AccountSession session)
        {
            if (session == null) session = new AccountSession();
            string dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            string json = File.Exists(configPath) ? File.ReadAllText(configPath, Encoding.UTF8) : "";
            // Admin is written as a bare JSON boolean so that the pattern in ParseSession reads it
            // back.
            string block = "\"sessione\": {\r\n" +
                "    \"token\": " + JsonStr(session.Token) + ",\r\n" +
                "    \"email\": " + JsonStr(session.Email) + ",\r\n" +
                "    \"admin\": " + (session.Admin ? "true" : "false") + ",\r\n" +
                "    \"nickname\": " + JsonStr(session.Nickname ?? "") + "\r\n" +
                "  }";

            if (string.IsNullOrWhiteSpace(json))
                json = "{\r\n  \"percorsi\": {},\r\n  " + block + "\r\n}\r\n";
            else if (Regex.IsMatch(json, "\"sessione\"\\s*:", RegexOptions.IgnoreCase))
                json = Regex.Replace(json, "\"sessione\"\\s*:\\s*\\{(?:\"(?:\\\\.|[^\"\\\\])*\"|[^}\"])*\\}", block, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            else
            {
                // With no section present, the block goes after a comma just before the final "}",
                // and text after that brace is dropped.
                int lastBrace = json.LastIndexOf('}');
                if (lastBrace >= 0)
                    json = json.Substring(0, lastBrace).TrimEnd() + ",\r\n  " + block + "\r\n}\r\n";
                else
                    json = "{\r\n  " + block + "\r\n}\r\n";
            }
            File.WriteAllText(configPath, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// The key is placed in the pattern unescaped, which works for the fixed lowercase keys
        /// used above.
        /// </summary>
        private static string ExtractString(string body, string key)
        {
            Match m = Regex.Match(body, "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
            return m.Success ? Unescape(m.Groups[1].Value) : "";
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Undoes the escapes JsonStr writes, in one pass so that an escaped backslash before
            // n, r or t stays a backslash: quotes, backslashes, line breaks and tabs.
            return Regex.Replace(s, "\\\\([\"\\\\nrt])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for the other escapes are not
        /// doubled. For example, C:\x"y becomes "C:\\x\"y".
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }
    }
}
