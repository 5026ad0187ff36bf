/*
 * Client for the hub's beta-test sessions: players list and join sessions and submit outcomes,
 * while admins list, create and update sessions and review results. Each public method builds a
 * URL with ApiPaths, sends hand-built JSON through LauncherHttpClient.SendJson and maps a failed
 * reply to Error with a fixed fallback message. JavaScriptSerializer reads successful bodies into
 * dictionaries. FromDict and the Str, ToInt and ToBool helpers turn them into items, defaulting
 * missing or unreadable fields to an empty string, 0 or false. The parse helpers swallow
 * exceptions, so bad JSON yields an empty array or a null Session.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Flat copy of one beta object from the hub. FromDict fills every property, so absent keys
    /// show up as empty strings, 0 or false rather than null.
    /// </summary>
    public sealed class BetaSessionItem
    {
        public int Id { get; set; }
        public string GameId { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public string Instructions { get; set; }
        public string KnownIssues { get; set; }
        public string Status { get; set; }
        public int ParticipantCount { get; set; }
        public int CreditPoints { get; set; }
        public bool Joined { get; set; }
        public bool CanJoin { get; set; }
        public string EligibilityReason { get; set; }
        public bool HasResult { get; set; }
        public string ResultOutcome { get; set; }
        public bool Credited { get; set; }
        public int MinPoints { get; set; }
        public int MinLevel { get; set; }
    }

    /// <summary>
    /// Items is never null: each result starts with an empty array and is replaced only after a
    /// successful request, by an array that ParseSessions also never returns as null.
    /// </summary>
    public sealed class BetaListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public BetaSessionItem[] Items { get; set; }
    }

    /// <summary>
    /// Session is null when the reply has no beta object or cannot be parsed, even when Ok is true.
    /// Only SubmitResult fills Credited, Points and AlreadySubmitted.
    /// </summary>
    public sealed class BetaMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public bool Credited { get; set; }
        public int Points { get; set; }
        public bool AlreadySubmitted { get; set; }
        public BetaSessionItem Session { get; set; }
    }

    /// <summary>
    /// One participant's submitted result as listed for admins. CompletedAt keeps the hub's text as
    /// it is.
    /// </summary>
    public sealed class BetaResultAdminItem
    {
        public int UserId { get; set; }
        public string Nickname { get; set; }
        public string Outcome { get; set; }
        public string Notes { get; set; }
        public bool Credited { get; set; }
        public string CompletedAt { get; set; }
    }

    public static class BetaClient
    {
        /// <summary>
        /// The token is passed on as given. Unlike Join, no local sign-in check is made before the
        /// request.
        /// </summary>
        public static BetaListResult List(string hubBase, string token)
        {
            var result = new BetaListResult { Items = new BetaSessionItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityBetas);
            var r = LauncherHttpClient.SendJson("GET", url, null, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Beta non raggiungibili." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Items = ParseSessions(r.BodyText);
            return result;
        }

        /// <summary>
        /// Same flow and parser as List, against the admin endpoint. Only the fallback message
        /// differs.
        /// </summary>
        public static BetaListResult ListAdmin(string hubBase, string token)
        {
            var result = new BetaListResult { Items = new BetaSessionItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityBetas);
            var r = LauncherHttpClient.SendJson("GET", url, null, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Beta admin non raggiungibili." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Items = ParseSessions(r.BodyText);
            return result;
        }

        /// <summary>
        /// An empty token returns the sign-in message without a request. On success, the reply's
        /// beta object becomes Session, so the updated session is available without listing again.
        /// </summary>
        public static BetaMutateResult Join(string hubBase, string token, int id)
        {
            var result = new BetaMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi per iscriverti.";
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityBetaJoin(id));
            var r = LauncherHttpClient.SendJson("POST", url, "{}", token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Iscrizione non riuscita." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Session = ParseOneSession(r.BodyText, "beta");
            return result;
        }

        /// <summary>
        /// Null notes and version strings are sent as empty strings. A null outcome also becomes an
        /// empty string, through JsonStr.
        /// </summary>
        public static BetaMutateResult SubmitResult(string hubBase, string token, int id, string outcome,
            string notes, string gameVersion, string launcherVersion)
        {
            var result = new BetaMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi per inviare l'esito.";
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityBetaResult(id));
            var body = "{\"outcome\":" + JsonStr(outcome) + ",\"notes\":" + JsonStr(notes ?? "") +
                       ",\"gameVersion\":" + JsonStr(gameVersion ?? "") + ",\"launcherVersion\":" +
                       JsonStr(launcherVersion ?? "") + "}";
            var r = LauncherHttpClient.SendJson("POST", url, body, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Invio esito non riuscito." : r.Error;
                return result;
            }

            // Ok is set before the body is read. An unparseable reply therefore still counts as
            // success, with Credited false, Points 0 and Session null.
            result.Ok = true;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(r.BodyText) as Dictionary<string, object>;
                if (root != null)
                {
                    // These keys are read from the top level of the reply, beside the beta object
                    // that ParseOneSession reads below.
                    result.Credited = ToBool(root, "credited");
                    result.Points = ToInt(root, "points");
                    result.AlreadySubmitted = ToBool(root, "alreadySubmitted");
                }
            }
            catch
            {
            }

            // The same body is deserialized a second time to pick out the beta object.
            result.Session = ParseOneSession(r.BodyText, "beta");
            return result;
        }

        /// <summary>
        /// No local token check is made. A null status is sent as DRAFT, and a null gameId or title
        /// becomes an empty string through JsonStr.
        /// </summary>
        public static BetaMutateResult CreateAdmin(string hubBase, string token, string gameId, string title,
            string version, string instructions, string status)
        {
            var result = new BetaMutateResult();
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityBetas);
            var body = "{\"gameId\":" + JsonStr(gameId) + ",\"title\":" + JsonStr(title) + ",\"version\":" +
                       JsonStr(version ?? "") + ",\"instructions\":" + JsonStr(instructions ?? "") +
                       ",\"status\":" + JsonStr(status ?? "DRAFT") + "}";
            var r = LauncherHttpClient.SendJson("POST", url, body, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Creazione non riuscita." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Session = ParseOneSession(r.BodyText, "beta");
            return result;
        }

        /// <summary>
        /// Sends a PATCH whose body holds only the new status. The reply's beta object becomes
        /// Session, as in the other mutating calls.
        /// </summary>
        public static BetaMutateResult PatchAdmin(string hubBase, string token, int id, string status)
        {
            var result = new BetaMutateResult();
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityBeta(id));
            var body = "{\"status\":" + JsonStr(status) + "}";
            var r = LauncherHttpClient.SendJson("PATCH", url, body, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Aggiornamento non riuscito." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Session = ParseOneSession(r.BodyText, "beta");
            return result;
        }

        /// <summary>
        /// Returns a bare array with no error text. A failed request and a session with no results
        /// both come back as an empty array.
        /// </summary>
        public static BetaResultAdminItem[] ListResultsAdmin(string hubBase, string token, int sessionId)
        {
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityBetaResults(sessionId));
            var r = LauncherHttpClient.SendJson("GET", url, null, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                return new BetaResultAdminItem[0];
            }

            return ParseResults(r.BodyText);
        }

        /// <summary>
        /// Reads the betas array of a top-level object. A missing key or a non-array value is
        /// treated as no sessions. The string check matters because a string is itself IEnumerable.
        /// Entries that are not objects are skipped.
        /// </summary>
        static BetaSessionItem[] ParseSessions(string json)
        {
            var list = new List<BetaSessionItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }

                object arrObj;
                if (!root.TryGetValue("betas", out arrObj) ||
                    !(arrObj is System.Collections.IEnumerable) || arrObj is string)
                {
                    return list.ToArray();
                }

                foreach (var item in (System.Collections.IEnumerable)arrObj)
                {
                    var d = item as Dictionary<string, object>;
                    if (d != null)
                    {
                        list.Add(FromDict(d));
                    }
                }
            }
            catch
            {
            }

            // An exception keeps whatever entries were added before it. Malformed JSON fails
            // inside DeserializeObject before any entry is added, so it gives an empty array.
            return list.ToArray();
        }

        /// <summary>
        /// Returns null when the body is not an object, lacks the key, or holds a non-object under
        /// it. Every caller passes "beta".
        /// </summary>
        static BetaSessionItem ParseOneSession(string json, string key)
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return null;
                }

                object b;
                if (!root.TryGetValue(key, out b))
                {
                    return null;
                }

                var d = b as Dictionary<string, object>;
                return d == null ? null : FromDict(d);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys are the hub's camelCase names. A missing key gives the helper's default rather than
        /// an error.
        /// </summary>
        static BetaSessionItem FromDict(Dictionary<string, object> d)
        {
            return new BetaSessionItem
            {
                Id = ToInt(d, "id"),
                GameId = Str(d, "gameId"),
                Title = Str(d, "title"),
                Version = Str(d, "version"),
                Instructions = Str(d, "instructions"),
                KnownIssues = Str(d, "knownIssues"),
                Status = Str(d, "status"),
                ParticipantCount = ToInt(d, "participantCount"),
                CreditPoints = ToInt(d, "creditPoints"),
                Joined = ToBool(d, "joined"),
                CanJoin = ToBool(d, "canJoin"),
                EligibilityReason = Str(d, "eligibilityReason"),
                HasResult = ToBool(d, "hasResult"),
                ResultOutcome = Str(d, "resultOutcome"),
                Credited = ToBool(d, "credited"),
                MinPoints = ToInt(d, "minPoints"),
                MinLevel = ToInt(d, "minLevel")
            };
        }

        /// <summary>
        /// Same shape rules as ParseSessions, applied to the results array, with the same skipping
        /// of non-object entries.
        /// </summary>
        static BetaResultAdminItem[] ParseResults(string json)
        {
            var list = new List<BetaResultAdminItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }

                object arrObj;
                if (!root.TryGetValue("results", out arrObj) ||
                    !(arrObj is System.Collections.IEnumerable) || arrObj is string)
                {
                    return list.ToArray();
                }

                foreach (var item in (System.Collections.IEnumerable)arrObj)
                {
                    var d = item as Dictionary<string, object>;
                    if (d != null)
                    {
                        list.Add(new BetaResultAdminItem
                        {
                            UserId = ToInt(d, "userId"),
                            Nickname = Str(d, "nickname"),
                            Outcome = Str(d, "outcome"),
                            Notes = Str(d, "notes"),
                            Credited = ToBool(d, "credited"),
                            CompletedAt = Str(d, "completedAt")
                        });
                    }
                }
            }
            catch
            {
            }

            return list.ToArray();
        }

        static string JsonStr(string s)
        {
            if (s == null)
            {
                // A null string is sent as the empty JSON string, never as JSON null.
                s = "";
            }

            // Quotes and backslashes are escaped, carriage returns are dropped, line feeds become
            // the \n escape and other control characters a \u escape. For example, a\r\nb is sent
            // as "a\nb" and a tab as \u0009. Backslashes are handled first so the escapes added
            // afterwards are not doubled.
            return "\"" + Regex.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n"),
                "[\\x00-\\x1f]", c => "\\u" + ((int)c.Value[0]).ToString("x4")) + "\"";
        }

        /// <summary>
        /// A missing key and a JSON null both give an empty string, never null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            return d.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : "";
        }

        /// <summary>
        /// Goes through the value's text, so a JSON number 5 and a string "5" both give 5. A
        /// fractional value such as 2.5, a number outside the int range or any other text gives 0,
        /// the same as a missing key.
        /// </summary>
        static int ToInt(Dictionary<string, object> d, string key)
        {
            object o;
            int v;
            return d.TryGetValue(key, out o) && o != null && int.TryParse(Convert.ToString(o), out v) ? v : 0;
        }

        /// <summary>
        /// A JSON bool is used directly. Other values count as true only when their text is 1 or
        /// true in any letter case, so 2, yes or an empty string give false.
        /// </summary>
        static bool ToBool(Dictionary<string, object> d, string key)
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

            var s = Convert.ToString(o);
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
