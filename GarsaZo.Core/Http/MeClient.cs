/*
 * Calls the signed-in user's account endpoints on the hub: reading the profile, changing the
 * password, deleting the account, and uploading or removing the avatar. Each method checks the
 * token and its inputs locally first, and returns an error without a network call when they fail;
 * a missing token also gets status 401. The requests then go through LauncherHttpClient.SendJson,
 * except UploadAvatar, which builds its own multipart request. GetProfile passes the body to
 * ParseProfile, which reads nested "user" and "stats" objects and two arrays. Its Str, ToInt and
 * ToBool helpers each try several alternative key names in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using GarsaZo.Core.Accounts;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Counters from the profile's "stats" object. Each one stays 0 when no listed key gives a
    /// usable number.
    /// </summary>
    public sealed class MeProfileStats
    {
        public int Punti { get; set; }
        public int Segnalazioni { get; set; }
        public int Sistemate { get; set; }
        public int VotiDati { get; set; }
        public int Aperte { get; set; }
        public int InCorso { get; set; }
        public int RichiesteMie { get; set; }
    }

    public sealed class MeProfileReport
    {
        public int Id { get; set; }
        public string GameId { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
    }

    public sealed class MeProfileRequest
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Platform { get; set; }
        public int Votes { get; set; }
        public bool Mine { get; set; }
        public bool Voted { get; set; }
    }

    /// <summary>
    /// Filled by ParseProfile. Stats stays null when "stats" is missing or is not an object. Email
    /// and Nickname stay null when "user" is missing.
    /// </summary>
    public sealed class MeProfileResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public string Email { get; set; }
        public string Nickname { get; set; }
        public bool IsAdmin { get; set; }
        public MeProfileStats Stats { get; set; }
        public MeProfileReport[] Segnalazioni { get; set; }
        public MeProfileRequest[] Richieste { get; set; }
    }

    /// <summary>
    /// Status stays 0 for local validation failures other than a missing token. Error is null on
    /// success.
    /// </summary>
    public sealed class MeMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
    }

    public static class MeClient
    {
        public static MeProfileResult GetProfile(string hubBase, string token)
        {
            MeProfileResult res = new MeProfileResult();
            if (string.IsNullOrEmpty(token))
            {
                res.Error = "Sessione assente.";
                res.Status = 401;
                return res;
            }
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.MeProfile);
            ApiJsonResult r = LauncherHttpClient.SendJson("GET", url, null, token);
            // The status is copied before the Ok check, so failures also report it.
            res.Status = r.Status;
            if (!r.Ok)
            {
                res.Error = string.IsNullOrEmpty(r.Error) ? "Non riesco a leggere il profilo." : r.Error;
                return res;
            }
            // The returned object comes from ParseProfile and carries the HTTP status too.
            MeProfileResult profilo = ParseProfile(r.BodyText);
            // A body that fails to parse still returns Ok false with the parse error, even though
            // the HTTP call succeeded.
            profilo.Status = r.Status;
            return profilo;
        }

        public static MeMutateResult ChangePassword(string hubBase, string token, string currentPassword, string newPassword)
        {
            MeMutateResult res = new MeMutateResult();
            if (string.IsNullOrEmpty(token)) { res.Error = "Sessione assente."; res.Status = 401; return res; }
            if (string.IsNullOrEmpty(currentPassword)) { res.Error = "Inserisci la password attuale."; return res; }
            // A non-null message rejects the new password before any request is sent.
            string pwdErr = AccountValidators.StrongPasswordMessage(newPassword);
            if (pwdErr != null) { res.Error = pwdErr; return res; }
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.MePassword);
            // The JSON is built by hand. JsonStr escapes backslashes and double quotes, so a
            // password of a"b is sent as "a\"b".
            string body = "{\"currentPassword\":" + JsonStr(currentPassword) + ",\"newPassword\":" + JsonStr(newPassword) + "}";
            ApiJsonResult r = LauncherHttpClient.SendJson("POST", url, body, token);
            res.Ok = r.Ok;
            res.Status = r.Status;
            // Error is null on success. On failure it uses the server's message, or a default text
            // when that is empty.
            res.Error = r.Ok ? null : (string.IsNullOrEmpty(r.Error) ? "Cambio password non riuscito." : r.Error);
            return res;
        }

        public static MeMutateResult DeleteAccount(string hubBase, string token, string password)
        {
            MeMutateResult res = new MeMutateResult();
            if (string.IsNullOrEmpty(token)) { res.Error = "Sessione assente."; res.Status = 401; return res; }
            if (string.IsNullOrEmpty(password)) { res.Error = "Per eliminare l'account serve la password."; return res; }
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Me);
            string body = "{\"password\":" + JsonStr(password) + "}";
            // The account deletion sends the password as a JSON body on a DELETE request.
            ApiJsonResult r = LauncherHttpClient.SendJson("DELETE", url, body, token);
            res.Ok = r.Ok;
            res.Status = r.Status;
            res.Error = r.Ok ? null : (string.IsNullOrEmpty(r.Error) ? "Eliminazione non riuscita." : r.Error);
            return res;
        }

        public static MeMutateResult UploadAvatar(string hubBase, string token, byte[] bytes, string fileName)
        {
            MeMutateResult res = new MeMutateResult();
            if (string.IsNullOrEmpty(token)) { res.Error = "Sessione assente."; res.Status = 401; return res; }
            if (bytes == null || bytes.Length == 0) { res.Error = "Immagine assente."; return res; }
            // The size limit is 2 × 1024 × 1024 = 2,097,152 bytes. It is checked before any
            // connection is made.
            if (bytes.Length > 2 * 1024 * 1024) { res.Error = "L'avatar e' troppo grande (max 2 MB)."; return res; }

            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.MeAvatar);
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // The 60-second timeout is longer than the 25 seconds SendJson uses by
                    // default.
                    http.Timeout = TimeSpan.FromSeconds(60);
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (MultipartFormDataContent form = new MultipartFormDataContent())
                    {
                        ByteArrayContent part = new ByteArrayContent(bytes);
                        string name = string.IsNullOrEmpty(fileName) ? "avatar.png" : fileName;
                        // The MIME type is chosen by file extension only. Names ending in .jpg or
                        // .jpeg are sent as image/jpeg; every other name, including the default,
                        // is labelled image/png.
                        string mime = name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                      name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                            ? "image/jpeg" : "image/png";
                        part.Headers.ContentType = new MediaTypeHeaderValue(mime);
                        // The image goes in the multipart field named "avatar", with the file name
                        // attached.
                        form.Add(part, "avatar", name);
                        HttpResponseMessage r = http.PostAsync(url, form).GetAwaiter().GetResult();
                        res.Status = (int)r.StatusCode;
                        res.Ok = r.IsSuccessStatusCode;
                        string body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
                        // Same error rule as SendJson: the JSON "error" string when present,
                        // otherwise the raw body.
                        if (!res.Ok) res.Error = string.IsNullOrEmpty(LauncherHttpClient.TryExtractJsonError(body)) ? body : LauncherHttpClient.TryExtractJsonError(body);
                    }
                }
            }
            catch { res.Error = "Nessuna risposta dal sito. Controlla la connessione."; }
            return res;
        }

        public static MeMutateResult DeleteAvatar(string hubBase, string token)
        {
            MeMutateResult res = new MeMutateResult();
            if (string.IsNullOrEmpty(token)) { res.Error = "Sessione assente."; res.Status = 401; return res; }
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.MeAvatar);
            // Sends "{}" as a JSON body rather than no body.
            ApiJsonResult r = LauncherHttpClient.SendJson("DELETE", url, "{}", token);
            res.Ok = r.Ok;
            res.Status = r.Status;
            res.Error = r.Ok ? null : (string.IsNullOrEmpty(r.Error) ? "Non riesco a togliere l'avatar." : r.Error);
            return res;
        }

        /// <summary>
        /// A root that is not a JSON object gives "Risposta non valida.". Any exception gives
        /// "Risposta profilo non valida.". In both cases Ok stays false.
        /// </summary>
        private static MeProfileResult ParseProfile(string json)
        {
            MeProfileResult res = new MeProfileResult();
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) { res.Error = "Risposta non valida."; return res; }

                object userObj;
                if (root.TryGetValue("user", out userObj))
                {
                    Dictionary<string, object> u = userObj as Dictionary<string, object>;
                    if (u != null)
                    {
                        res.Email = Str(u, "email");
                        res.Nickname = Str(u, "nickname");
                        // The admin flag is true when either the camelCase or the snake_case key
                        // is truthy. The nickname is then passed through DisplayNickname together
                        // with that flag.
                        res.IsAdmin = ToBool(u, "isAdmin") || ToBool(u, "is_admin");
                        res.Nickname = AccountValidators.DisplayNickname(res.Nickname, res.IsAdmin);
                    }
                }
                object statsObj;
                if (root.TryGetValue("stats", out statsObj))
                {
                    Dictionary<string, object> s = statsObj as Dictionary<string, object>;
                    if (s != null)
                    {
                        // Each counter takes the first listed key that yields an integer. For
                        // example, {"points":7} with no "punti" gives Punti = 7.
                        res.Stats = new MeProfileStats
                        {
                            Punti = ToInt(s, "punti", "points"),
                            Segnalazioni = ToInt(s, "segnalazioni"),
                            Sistemate = ToInt(s, "sistemate"),
                            VotiDati = ToInt(s, "votiDati", "voti"),
                            Aperte = ToInt(s, "aperte"),
                            InCorso = ToInt(s, "inCorso", "in_corso"),
                            RichiesteMie = ToInt(s, "richiesteMie", "richieste")
                        };
                    }
                }
                res.Segnalazioni = ParseReports(root, "segnalazioni", "reports");
                res.Richieste = ParseRequests(root, "richieste", "requests");
                // Ok is set only after all sections are read, so an exception in any of them
                // leaves it false.
                res.Ok = true;
            }
            catch { res.Error = "Risposta profilo non valida."; }
            return res;
        }

        /// <summary>
        /// Takes the first key whose value is a non-string enumerable; "segnalazioni" is checked
        /// before "reports". Strings are excluded because they enumerate as characters. Non-object
        /// entries are skipped.
        /// </summary>
        private static MeProfileReport[] ParseReports(Dictionary<string, object> root, params string[] keys)
        {
            List<MeProfileReport> list = new List<MeProfileReport>();
            IEnumerable src = null;
            foreach (string k in keys)
            {
                object o;
                if (root.TryGetValue(k, out o) && o is IEnumerable && !(o is string)) { src = (IEnumerable)o; break; }
            }
            if (src == null) return list.ToArray();
            foreach (object o in src)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                list.Add(new MeProfileReport
                {
                    Id = ToInt(r, "id"),
                    GameId = Str(r, "gameId", "game_id", "gioco"),
                    Type = Str(r, "type", "reportType", "report_type"),
                    Status = Str(r, "status"),
                    Note = Str(r, "note", "description", "text")
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same key lookup and skipping as ParseReports, applied to "richieste" or "requests".
        /// </summary>
        private static MeProfileRequest[] ParseRequests(Dictionary<string, object> root, params string[] keys)
        {
            List<MeProfileRequest> list = new List<MeProfileRequest>();
            IEnumerable src = null;
            foreach (string k in keys)
            {
                object o;
                if (root.TryGetValue(k, out o) && o is IEnumerable && !(o is string)) { src = (IEnumerable)o; break; }
            }
            if (src == null) return list.ToArray();
            foreach (object o in src)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                list.Add(new MeProfileRequest
                {
                    Id = ToInt(r, "id"),
                    Title = Str(r, "title", "titolo"),
                    Platform = Str(r, "platform", "piattaforma"),
                    Votes = ToInt(r, "votes", "voti"),
                    Mine = ToBool(r, "mine", "mia"),
                    Voted = ToBool(r, "voted", "voto")
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the first key whose value is present and not null, even when that value is an
        /// empty string. An empty "gameId" therefore stops the search before "game_id".
        /// </summary>
        private static string Str(Dictionary<string, object> d, params string[] keys)
        {
            foreach (string k in keys)
            {
                object v;
                if (d.TryGetValue(k, out v) && v != null) return Convert.ToString(v);
            }
            return "";
        }

        /// <summary>
        /// A present but unparseable value falls through to the next key. For example,
        /// {"punti":"x","points":3} gives 3. Boxed ints are used directly. Other values go through
        /// their string form, so 2.5 yields nothing from that key.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, params string[] keys)
        {
            foreach (string k in keys)
            {
                object v;
                if (!d.TryGetValue(k, out v) || v == null) continue;
                if (v is int) return (int)v;
                int n;
                if (int.TryParse(Convert.ToString(v), out n)) return n;
            }
            return 0;
        }

        /// <summary>
        /// Tries each key in order: a real bool, then "true" or "false" text, then an integer where
        /// any non-zero value is true. A key whose value matches none of these is passed over.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, params string[] keys)
        {
            foreach (string k in keys)
            {
                object v;
                if (!d.TryGetValue(k, out v) || v == null) continue;
                if (v is bool) return (bool)v;
                bool b;
                if (bool.TryParse(Convert.ToString(v), out b)) return b;
                int n;
                if (int.TryParse(Convert.ToString(v), out n)) return n != 0;
            }
            return false;
        }

        /// <summary>
        /// Null becomes "". Only backslashes and double quotes are escaped; other characters are
        /// copied unchanged.
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
