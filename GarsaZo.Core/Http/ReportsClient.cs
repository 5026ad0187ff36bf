/*
 * Client for the hub's report endpoints. It submits reports, lists them for the user or an admin,
 * changes their status, deletes them, reads a report with its message thread or screenshot, and
 * posts or edits messages. URLs come from ApiPaths.Reports with different flags and ids. Submit
 * sends multipart form data with an optional PNG screenshot over its own HttpClient; every other
 * call goes through LauncherHttpClient.SendJson or GetBytes. Responses are parsed with
 * JavaScriptSerializer into dictionaries, and the helpers try several key names. A few single
 * numbers are instead read straight from the raw text by ExtractInt.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Segnalazioni via sito.
    /// </summary>
    public static class ReportsClient
    {
        public static ReportMutateResult Submit(
            string hubBase,
            string token,
            string gameId,
            string gameName,
            string note,
            string type,
            string versione,
            string lingua,
            string stato,
            string nickname,
            byte[] screenshotPng,
            string screenshotName)
        {
            var r = new ReportMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi o registrati per segnalare un errore.";
                r.Status = 401;
                return r;
            }
            // Notes rejected by ApiPaths.IsReportTextValid are refused locally with status 400.
            // Type "broken" is exempt and may carry any note.
            if (!ApiPaths.IsReportTextValid(note) && type != "broken")
            {
                r.Error = "La segnalazione deve almeno avere 8 caratteri.";
                r.Status = 400;
                return r;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(false));
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(60);
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                    using (var form = new MultipartFormDataContent())
                    {
                        AddField(form, "gameId", gameId ?? "");
                        // The "gioco" field carries the game name and falls back to the game id
                        // when the name is empty.
                        AddField(form, "gioco",
                            string.IsNullOrEmpty(gameName) ? (gameId ?? "") : gameName);
                        AddField(form, "note", note ?? "");
                        // An empty type is sent as "error".
                        AddField(form, "type", string.IsNullOrEmpty(type) ? "error" : type);
                        AddField(form, "versione", versione ?? "");
                        AddField(form, "lingua", lingua ?? "");
                        AddField(form, "stato", stato ?? "");
                        AddField(form, "autore", nickname ?? "");
                        // The screenshot is attached only when it has bytes. It is always labelled
                        // image/png and gets a default file name when none is given.
                        if (screenshotPng != null && screenshotPng.Length > 0)
                        {
                            var file = new ByteArrayContent(screenshotPng);
                            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                            var name = string.IsNullOrEmpty(screenshotName) ? "schermata.png" : screenshotName;
                            form.Add(file, "immagine", name);
                        }
                        var resp = client.PostAsync(url, form).GetAwaiter().GetResult();
                        r.Status = (int)resp.StatusCode;
                        var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
                        r.Ok = resp.IsSuccessStatusCode;
                        if (!r.Ok)
                        {
                            r.Error = string.IsNullOrEmpty(LauncherHttpClient.TryExtractJsonError(body))
                                ? body
                                : LauncherHttpClient.TryExtractJsonError(body);
                        }
                        else
                        {
                            // The new report's id is read from the raw body with ExtractInt. It is
                            // 0 when the body has no numeric "id".
                            r.Id = ExtractInt(body, "id");
                        }
                    }
                }
            }
            catch
            {
                // Ok stays false unless it was already set, and Status stays 0 when the request
                // itself failed.
                r.Error = "Nessuna risposta dal sito. Controlla la connessione.";
            }
            return r;
        }

        /// <summary>
        /// Sends the report as JSON with the type fixed to "broken". It sends no game name or
        /// screenshot, and skips the note check that Submit applies.
        /// </summary>
        public static ReportMutateResult SubmitBrokenJson(
            string hubBase,
            string token,
            string gameId,
            string note,
            string versione,
            string lingua,
            string stato,
            string nickname)
        {
            var r = new ReportMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi o registrati per segnalare.";
                r.Status = 401;
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(false));
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"gameId\":").Append(JsonStr(gameId ?? "")).Append(',');
            body.Append("\"note\":").Append(JsonStr(note ?? "")).Append(',');
            body.Append("\"type\":\"broken\",");
            body.Append("\"versione\":").Append(JsonStr(versione ?? "")).Append(',');
            body.Append("\"lingua\":").Append(JsonStr(lingua ?? "")).Append(',');
            body.Append("\"stato\":").Append(JsonStr(stato ?? "")).Append(',');
            body.Append("\"autore\":").Append(JsonStr(nickname ?? ""));
            body.Append('}');
            // The explicit timeout equals SendJson's default.
            var o = LauncherHttpClient.SendJson("POST", url, body.ToString(), token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = o.Status;
            r.Ok = o.Ok;
            r.Error = o.Ok ? null : (string.IsNullOrEmpty(o.Error) ? "Invio non riuscito." : o.Error);
            if (o.Ok)
            {
                r.Id = ExtractInt(o.BodyText, "id");
            }
            return r;
        }

        /// <summary>
        /// Parses the same body twice: the items through ParseList, and the "non_lette" unread
        /// count through a text search.
        /// </summary>
        public static ReportsListResult ListAdmin(string hubBase, string token)
        {
            var result = new ReportsListResult { Items = new ReportItem[0] };
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi come amministratore.";
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(true));
            var o = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Segnalazioni non raggiungibili." : o.Error;
                return result;
            }
            result.Ok = true;
            result.Items = ParseList(o.BodyText);
            // ExtractInt takes the first occurrence of the key anywhere in the body, including
            // inside nested objects.
            result.Unread = ExtractInt(o.BodyText, "non_lette");
            return result;
        }

        public static ReportsListResult ListMine(string hubBase, string token)
        {
            var result = new ReportsListResult { Items = new ReportItem[0] };
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi per vedere le tue segnalazioni.";
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(false));
            var o = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Segnalazioni non raggiungibili." : o.Error;
                return result;
            }
            result.Ok = true;
            result.Items = ParseList(o.BodyText);
            return result;
        }

        /// <summary>
        /// There is no local token check. An empty token sends no Authorization header and leaves
        /// the server to answer.
        /// </summary>
        public static ReportMutateResult SetStatus(string hubBase, string token, int id, string status)
        {
            var r = new ReportMutateResult { Id = id };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(true, id.ToString()));
            var body = "{\"status\":" + JsonStr(status ?? "") + "}";
            var o = LauncherHttpClient.SendJson("PATCH", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = o.Status;
            r.Ok = o.Ok;
            r.Error = o.Ok ? null : (string.IsNullOrEmpty(o.Error) ? "Aggiornamento non riuscito." : o.Error);
            return r;
        }

        public static ReportMutateResult Delete(string hubBase, string token, int id)
        {
            var r = new ReportMutateResult { Id = id };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(true, id.ToString()));
            var o = LauncherHttpClient.SendJson("DELETE", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = o.Status;
            r.Ok = o.Ok;
            r.Error = o.Ok ? null : (string.IsNullOrEmpty(o.Error) ? "Eliminazione non riuscita." : o.Error);
            return r;
        }

        /// <summary>
        /// Returns 0 for a missing token, a failed request or a missing "count". Callers cannot
        /// tell those cases from zero unread reports.
        /// </summary>
        public static int UnreadCount(string hubBase, string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return 0;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(false, null, false, true));
            var o = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!o.Ok)
            {
                return 0;
            }
            return ExtractInt(o.BodyText, "count");
        }

        /// <summary>
        /// An id of 0 or less, or a missing token, is refused locally with status 400. When the
        /// body has no "report" object, Report is null even though Ok is true.
        /// </summary>
        public static ReportDetailResult GetDetail(string hubBase, string token, int id, bool admin)
        {
            var result = new ReportDetailResult { Messages = new ReportMessage[0] };
            if (string.IsNullOrEmpty(token) || id <= 0)
            {
                result.Error = "Segnalazione non valida.";
                result.Status = 400;
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(admin, id.ToString()));
            var o = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            result.Status = o.Status;
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Segnalazione non raggiungibile." : o.Error;
                return result;
            }
            result.Ok = true;
            result.Report = ParseOneReport(o.BodyText);
            result.Messages = ParseMessages(o.BodyText);
            return result;
        }

        /// <summary>
        /// Returns null for local rejection, a non-2xx status or any exception, as GetBytes does.
        /// </summary>
        public static byte[] GetScreenshot(string hubBase, string token, int id, bool admin)
        {
            if (string.IsNullOrEmpty(token) || id <= 0)
            {
                return null;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Reports(admin, id.ToString(), true));
            return LauncherHttpClient.GetBytes(url, token, LauncherHttpClient.BytesTimeoutSeconds);
        }

        public static ReportDetailResult PostMessage(string hubBase, string token, int reportId, string body, bool admin)
        {
            var result = new ReportDetailResult { Messages = new ReportMessage[0] };
            if (string.IsNullOrEmpty(token) || reportId <= 0)
            {
                result.Error = "Accedi per rispondere.";
                result.Status = 401;
                return result;
            }
            // The text is trimmed before the length check. For example, "  a " becomes "a", whose
            // length of 1 is rejected.
            var text = (body ?? "").Trim();
            if (text.Length < 2)
            {
                result.Error = "Scrivi almeno un paio di caratteri.";
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(
                hubBase,
                ApiPaths.Reports(admin, reportId.ToString(), false, false, true));
            var json = "{\"body\":" + JsonStr(text) + "}";
            var o = LauncherHttpClient.SendJson("POST", url, json, token, LauncherHttpClient.JsonTimeoutSeconds);
            result.Status = o.Status;
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Risposta non inviata." : o.Error;
                return result;
            }
            result.Ok = true;
            // The response body is read the same way as in GetDetail, so a successful post also
            // returns the report and its thread.
            result.Report = ParseOneReport(o.BodyText);
            result.Messages = ParseMessages(o.BodyText);
            return result;
        }

        /// <summary>
        /// Always uses the admin route, and has no local check for the token or the ids. Only the
        /// trimmed text length is checked before sending.
        /// </summary>
        public static ReportDetailResult PatchMessage(string hubBase, string token,
            int reportId, int messageId, string body)
        {
            var result = new ReportDetailResult { Messages = new ReportMessage[0] };
            var text = (body ?? "").Trim();
            if (text.Length < 2)
            {
                result.Error = "Scrivi almeno un paio di caratteri.";
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(
                hubBase,
                ApiPaths.Reports(true, reportId.ToString(), false, false, true, messageId.ToString()));
            var json = "{\"body\":" + JsonStr(text) + "}";
            var o = LauncherHttpClient.SendJson("PATCH", url, json, token, LauncherHttpClient.JsonTimeoutSeconds);
            result.Status = o.Status;
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Modifica non salvata." : o.Error;
                return result;
            }
            result.Ok = true;
            result.Report = ParseOneReport(o.BodyText);
            result.Messages = ParseMessages(o.BodyText);
            return result;
        }

        /// <summary>
        /// Reads the "reports" array. Non-object entries are skipped, and an exception keeps the
        /// items parsed before it.
        /// </summary>
        public static ReportItem[] ParseList(string json)
        {
            var list = new List<ReportItem>();
            if (string.IsNullOrEmpty(json))
            {
                return list.ToArray();
            }
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }
                object arr;
                if (!root.TryGetValue("reports", out arr) || !(arr is System.Collections.IEnumerable))
                {
                    return list.ToArray();
                }
                foreach (var entry in (System.Collections.IEnumerable)arr)
                {
                    var d = entry as Dictionary<string, object>;
                    if (d != null)
                    {
                        list.Add(FromDict(d));
                    }
                }
            }
            catch
            {
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads the "messages" array. IsAdmin is true when any of the three flag keys is truthy,
        /// and non-object entries are skipped.
        /// </summary>
        public static ReportMessage[] ParseMessages(string json)
        {
            var list = new List<ReportMessage>();
            if (string.IsNullOrEmpty(json))
            {
                return list.ToArray();
            }
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }
                object arr;
                if (!root.TryGetValue("messages", out arr) || !(arr is System.Collections.IEnumerable))
                {
                    return list.ToArray();
                }
                foreach (var entry in (System.Collections.IEnumerable)arr)
                {
                    var d = entry as Dictionary<string, object>;
                    if (d == null)
                    {
                        continue;
                    }
                    list.Add(new ReportMessage
                    {
                        Id = ToInt(d, "id"),
                        Body = FirstStr(d, "body", "text", "message"),
                        Nickname = FirstStr(d, "nickname", "autore"),
                        IsAdmin = ToBool(d, "isAdmin") || ToBool(d, "is_admin")
                                  || ToBool(d, "admin"),
                        CreatedAt = FirstStr(d, "createdAt", "created_at")
                    });
                }
            }
            catch
            {
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns null when the body is empty, is not an object, has no object under "report", or
        /// fails to parse.
        /// </summary>
        private static ReportItem ParseOneReport(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return null;
                }
                object report;
                if (!root.TryGetValue("report", out report))
                {
                    return null;
                }
                var d = report as Dictionary<string, object>;
                return d == null ? null : FromDict(d);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// FirstStr skips empty values, so a blank "gameName" falls through to "gioco" and then
        /// "game". Status and Id each come from a single key.
        /// </summary>
        private static ReportItem FromDict(Dictionary<string, object> d)
        {
            return new ReportItem
            {
                Id = ToInt(d, "id"),
                GameId = FirstStr(d, "gameId", "game_id"),
                GameName = FirstStr(d, "gameName", "gioco", "game"),
                Type = FirstStr(d, "type", "reportType"),
                Status = Str(d, "status"),
                Note = FirstStr(d, "note", "description", "text"),
                Nickname = FirstStr(d, "nickname", "autore"),
                CreatedAt = FirstStr(d, "createdAt", "created_at"),
                PatchVersion = FirstStr(d, "patchVersion", "versione"),
                Unread = ToBool(d, "unread") || ToBool(d, "non_letta"),
                HasScreenshot = ToBool(d, "hasScreenshot") || ToBool(d, "has_screenshot")
            };
        }

        /// <summary>
        /// Each field becomes a UTF-8 text part with a form-data Content-Disposition whose name is
        /// wrapped in double quotes.
        /// </summary>
        private static void AddField(MultipartFormDataContent form, string name, string value)
        {
            var part = new StringContent(value ?? "", Encoding.UTF8);
            part.Headers.ContentDisposition =
                new ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"" };
            form.Add(part);
        }

        /// <summary>
        /// Unlike MeClient.Str, an empty string counts as missing, so the search moves on to the
        /// next key.
        /// </summary>
        private static string FirstStr(Dictionary<string, object> d, params string[] keys)
        {
            foreach (var k in keys)
            {
                var s = Str(d, k);
                if (!string.IsNullOrEmpty(s))
                {
                    return s;
                }
            }
            return "";
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null)
            {
                return "";
            }
            return Convert.ToString(o);
        }

        /// <summary>
        /// Goes through the value's string form. A fractional number or any non-numeric text gives
        /// 0.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null)
            {
                return 0;
            }
            int n;
            if (!int.TryParse(Convert.ToString(o), out n))
            {
                return 0;
            }
            return n;
        }

        /// <summary>
        /// The integer check runs first, so "2" is true and "0" is false. Then "true" or "false" in
        /// any case is accepted. Anything else, such as "yes", is false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null)
            {
                return false;
            }
            if (o is bool)
            {
                return (bool)o;
            }
            int n;
            if (int.TryParse(Convert.ToString(o), out n))
            {
                return n != 0;
            }
            bool b;
            return bool.TryParse(Convert.ToString(o), out b) && b;
        }

        /// <summary>
        /// Searches the raw text for the quoted key without regard to case and takes its first
        /// occurrence. After the colon it skips only spaces and tabs, then reads digits and '-'.
        /// For example, {"id": 42} gives 42. {"id":"42"} gives 0, because the quote ends the number
        /// before it starts, and so does a value after a line break.
        /// </summary>
        private static int ExtractInt(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return 0;
            }
            var pattern = "\"" + key + "\"";
            var idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return 0;
            }
            var colon = json.IndexOf(':', idx + pattern.Length);
            if (colon < 0)
            {
                return 0;
            }
            var start = colon + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t'))
            {
                start++;
            }
            var end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-'))
            {
                end++;
            }
            int n;
            return int.TryParse(json.Substring(start, end - start), out n) ? n : 0;
        }

        /// <summary>
        /// Null becomes "". Backslashes, double quotes, CR, LF and tab are escaped, so a line break
        /// is sent as \n. Other characters are copied unchanged.
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null)
            {
                s = "";
            }
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }
    }
}
