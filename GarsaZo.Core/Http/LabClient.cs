/*
 * Client for the hub's translation lab and glossary. It holds the DTO and result classes callers
 * consume, plus a static LabClient whose methods each send one JSON request through
 * LauncherHttpClient and map the reply. Write methods that need a login check the token first and,
 * when it is empty, return Status 401 without any network call. Request bodies are built by hand
 * with JsonStr. Replies are read either by tolerant parsers, which try several key names
 * (camelCase and snake_case) and a fallback "items" array, or by ExtractInt and ExtractBool, which
 * scan the raw text for a single field. Bad input becomes empty arrays, "", 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>DTO Laboratorio di traduzione (stringhe, proposte, commenti).</summary>
    public sealed class LabStringItem
    {
        public int Id { get; set; }
        public string GameId { get; set; }
        public string Source { get; set; }
        public string Context { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Taken from the "proposals" field of each string entry; it is 0 when that field is absent
        /// or not a whole number.
        /// </summary>
        public int Proposals { get; set; }
    }

    public sealed class LabStringsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public LabStringItem[] Items { get; set; }
    }

    public sealed class LabProposalItem
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public string Note { get; set; }
        public string Nickname { get; set; }
        public string Status { get; set; }
        public int Votes { get; set; }
        /// <summary>
        /// Voted and Mine are read with ToBool, so true, "true" or a nonzero number all set them.
        /// </summary>
        public bool Voted { get; set; }
        public bool Mine { get; set; }
        /// <summary>
        /// True when either "hasScreenshot" or "has_screenshot" is truthy in the reply.
        /// </summary>
        public bool HasScreenshot { get; set; }
        public bool Highlighted { get; set; }
    }

    public sealed class LabProposalsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public LabProposalItem[] Items { get; set; }
        /// <summary>
        /// Text of the first proposal whose status is "accepted" in any letter case, or "" when
        /// there is none. Only ListProposals fills it.
        /// </summary>
        public string CurrentItalian { get; set; }
    }

    public sealed class LabCommentItem
    {
        public int Id { get; set; }
        public string Body { get; set; }
        public string Nickname { get; set; }
        public bool Mine { get; set; }
    }

    public sealed class LabCommentsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public LabCommentItem[] Items { get; set; }
    }

    public sealed class GlossaryEntryItem
    {
        public int Id { get; set; }
        public string SourceTerm { get; set; }
        public string ItalianTerm { get; set; }
        public string Notes { get; set; }
    }

    public sealed class GlossaryListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public GlossaryEntryItem[] Entries { get; set; }
    }

    public sealed class GlossaryProposalAdminItem
    {
        public int Id { get; set; }
        public string GameId { get; set; }
        public string SourceTerm { get; set; }
        public string ItalianTerm { get; set; }
        public string Notes { get; set; }
        public string Status { get; set; }
        public string Nickname { get; set; }
    }

    public sealed class LabMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Holds the HTTP status of the reply, or 401 set locally when a write method is called
        /// without a token. It stays 0 when the call fails a local check such as empty text or a
        /// missing key.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Id of the created record, read from the reply's "id" field by ExtractInt; 0 when that
        /// field is absent.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Voted and Votes are filled only by ToggleVote, from the reply's "voted" and "votes"
        /// fields.
        /// </summary>
        public bool Voted { get; set; }
        public int Votes { get; set; }
    }

    public static class LabClient
    {
        public static LabStringsResult ListStrings(string hubBase, string gameId)
        {
            var r = new LabStringsResult { Items = new LabStringItem[0] };
            // ApiPaths.LabStrings serves two listings. With a null string id and a game id it
            // lists a game's strings, and ListProposals calls it the other way round. No token is
            // sent here.
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabStrings(null, gameId));
            var res = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Laboratorio non raggiungibile." : res.Error;
                return r;
            }
            r.Ok = true;
            // Ok is already true at this point, so a body the parser cannot read gives Ok with an
            // empty Items array.
            r.Items = ParseStrings(res.BodyText);
            return r;
        }

        public static LabProposalsResult ListProposals(string hubBase, string stringId, string token)
        {
            var r = new LabProposalsResult { Items = new LabProposalItem[0] };
            // An empty id fails locally, before any request is made, with Ok false.
            if (string.IsNullOrEmpty(stringId))
            {
                r.Error = "Stringa non valida.";
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabStrings(stringId, null));
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Proposte non raggiungibili." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Items = ParseProposals(res.BodyText);
            // The same body is parsed a second time here. CurrentItalian is taken from the
            // proposal list, so it is "" whenever ParseProposals finds nothing.
            r.CurrentItalian = ExtractCurrentItalian(res.BodyText);
            return r;
        }

        public static LabMutateResult SendProposal(string hubBase, string token, string stringId, string text, string note)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi per proporre una traduzione.";
                r.Status = 401;
                return r;
            }
            // IsNullOrWhiteSpace already rejects blank text. The trimmed text is what gets sent,
            // and a null note becomes an empty string.
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 1)
            {
                r.Error = "Scrivi la traduzione proposta.";
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabProposals(stringId));
            var body = "{\"textIt\":" + JsonStr(text.Trim()) + ",\"note\":" + JsonStr((note ?? "").Trim()) + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Invio proposta non riuscito." : res.Error;
                return r;
            }
            r.Ok = true;
            // Only the id is read back, by scanning the raw reply; ExtractInt returns 0 when the
            // id is missing or written as a quoted string.
            r.Id = ExtractInt(res.BodyText, "id");
            return r;
        }

        public static LabMutateResult ToggleVote(string hubBase, string token, string proposalId)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi per votare.";
                r.Status = 401;
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabProposalVote(proposalId));
            // The body is an empty JSON object. The reply carries the vote state after the toggle,
            // which is copied into Voted and Votes.
            var res = LauncherHttpClient.SendJson("POST", url, "{}", token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Voto non riuscito." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Voted = ExtractBool(res.BodyText, "voted");
            r.Votes = ExtractInt(res.BodyText, "votes");
            return r;
        }

        public static LabCommentsResult ListComments(string hubBase, string proposalId, string token)
        {
            var r = new LabCommentsResult { Items = new LabCommentItem[0] };
            // The token is passed through as given, so this call is made with or without a login.
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabProposalComments(proposalId));
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Commenti non raggiungibili." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Items = ParseComments(res.BodyText);
            return r;
        }

        public static LabMutateResult SendComment(string hubBase, string token, string proposalId, string bodyText)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi per commentare.";
                r.Status = 401;
                return r;
            }
            // There is no local check on the text here. A null or blank comment is sent as an
            // empty string, and the server's reply decides the outcome.
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabProposalComments(proposalId));
            var body = "{\"body\":" + JsonStr((bodyText ?? "").Trim()) + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Commento non inviato." : res.Error;
                return r;
            }
            r.Ok = true;
            return r;
        }

        public static GlossaryListResult ListGlossary(string hubBase, string gameId)
        {
            var r = new GlossaryListResult { Entries = new GlossaryEntryItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityGameGlossary(gameId));
            var res = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Glossario non raggiungibile." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Entries = ParseGlossaryEntries(res.BodyText);
            return r;
        }

        public static LabMutateResult ProposeGlossary(string hubBase, string token, string gameId,
            string sourceTerm, string italianTerm, string notes)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi per proporre un termine.";
                r.Status = 401;
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityGameGlossaryPropose(gameId));
            // Both terms go through JsonStr untrimmed, which turns null into an empty string;
            // notes likewise default to empty.
            var body = "{\"sourceTerm\":" + JsonStr(sourceTerm) + ",\"italianTerm\":" + JsonStr(italianTerm)
                       + ",\"notes\":" + JsonStr(notes ?? "") + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Proposta glossario non inviata." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Id = ExtractInt(res.BodyText, "id");
            return r;
        }

        public static GlossaryProposalAdminItem[] ListGlossaryProposalsAdmin(string hubBase, string token, string status)
        {
            // Returns a bare array instead of a result object. No token, a failed request and an
            // empty queue all give an empty array, so callers cannot tell them apart.
            if (string.IsNullOrEmpty(token)) return new GlossaryProposalAdminItem[0];
            var path = ApiPaths.AdminGlossaryProposals;
            // A non-empty status filter is URL-escaped and appended as a query string. A null or
            // empty status sends the path with no query string.
            if (!string.IsNullOrEmpty(status))
                path = path + "?status=" + Uri.EscapeDataString(status);
            var url = LauncherHttpClient.CombineUrl(hubBase, path);
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) return new GlossaryProposalAdminItem[0];
            return ParseGlossaryAdmin(res.BodyText);
        }

        public static LabMutateResult ReviewGlossary(string hubBase, string token, int id, bool approve, string note)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Sessione non valida.";
                r.Status = 401;
                return r;
            }
            // approve chooses between the approve and reject endpoints for the same id, and both
            // receive the same reviewNote body.
            var url = LauncherHttpClient.CombineUrl(hubBase,
                approve ? ApiPaths.AdminGlossaryApprove(id) : ApiPaths.AdminGlossaryReject(id));
            var body = "{\"reviewNote\":" + JsonStr(note ?? "") + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Operazione non riuscita." : res.Error;
                return r;
            }
            r.Ok = true;
            return r;
        }

        public static LabMutateResult FromPatch(string hubBase, string token, string gameId,
            string sourceText, string sourceKey, string context)
        {
            var r = new LabMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi per aprire una stringa dalla patch.";
                r.Status = 401;
                return r;
            }
            // The string key is required. Without it the call fails locally, leaving Status at 0.
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                r.Error = "Chiave stringa mancante.";
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabFromPatch);
            // A null gameId or sourceText becomes an empty string, and a null or empty context is
            // sent as "altro".
            var body = "{\"gameId\":" + JsonStr(gameId ?? "")
                       + ",\"sourceText\":" + JsonStr(sourceText ?? "")
                       + ",\"sourceKey\":" + JsonStr(sourceKey ?? "")
                       + ",\"context\":" + JsonStr(string.IsNullOrEmpty(context) ? "altro" : context) + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok)
            {
                r.Error = string.IsNullOrEmpty(res.Error) ? "Apertura stringa non riuscita." : res.Error;
                return r;
            }
            r.Ok = true;
            r.Id = ExtractInt(res.BodyText, "id");
            return r;
        }

        // ---------- parsing (JSON loose, camelCase/snake tolleranti) ----------

        public static LabStringItem[] ParseStrings(string json)
        {
            // Takes the array under "strings" or, failing that, "items", and skips elements that
            // are not objects. Source, Context and Key each take the first non-empty of their
            // alternative keys. For example, an entry with "text":"Start" and no "source" gives
            // Source "Start".
            var list = new List<LabStringItem>();
            if (string.IsNullOrEmpty(json)) return list.ToArray();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!TryArray(root, out arr, "strings", "items")) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    list.Add(new LabStringItem
                    {
                        Id = ToInt(d, "id"),
                        GameId = Str(d, "gameId"),
                        Source = FirstStr(d, "source", "text", "original"),
                        Context = FirstStr(d, "context", "ctx"),
                        Key = FirstStr(d, "key", "sourceKey"),
                        Proposals = ToInt(d, "proposals")
                    });
                }
            }
            catch { }
            return list.ToArray();
        }

        public static LabProposalItem[] ParseProposals(string json)
        {
            var list = new List<LabProposalItem>();
            // Looks for the array at the top level first and then inside a nested "string" object.
            // Both {"proposals":[...]} and {"string":{"proposals":[...]}} are understood.
            if (string.IsNullOrEmpty(json)) return list.ToArray();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!TryArray(root, out arr, "proposals", "items"))
                {
                    object so;
                    if (root.TryGetValue("string", out so))
                    {
                        var sd = so as Dictionary<string, object>;
                        if (sd != null) TryArray(sd, out arr, "proposals", "items");
                    }
                }
                // TryArray resets arr to null on every attempt that fails, so a null here means
                // neither the top level nor the nested "string" object held an array.
                if (arr == null) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // Text prefers "textIt", then "text", then "translation". Screenshot presence
                    // accepts either spelling of the key.
                    list.Add(new LabProposalItem
                    {
                        Id = ToInt(d, "id"),
                        Text = FirstStr(d, "textIt", "text", "translation"),
                        Note = Str(d, "note"),
                        Nickname = Str(d, "nickname"),
                        Status = Str(d, "status"),
                        Votes = ToInt(d, "votes"),
                        Voted = ToBool(d, "voted"),
                        Mine = ToBool(d, "mine"),
                        HasScreenshot = ToBool(d, "hasScreenshot") || ToBool(d, "has_screenshot"),
                        Highlighted = ToBool(d, "highlighted")
                    });
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Reuses ParseProposals and returns the text of the first proposal whose status is
        /// "accepted" in any letter case. Accepted proposals with blank text are skipped, and the
        /// result is "" when nothing matches.
        /// </summary>
        private static string ExtractCurrentItalian(string json)
        {
            try
            {
                var items = ParseProposals(json);
                foreach (var p in items)
                {
                    if (string.Equals(p.Status, "accepted", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(p.Text))
                        return p.Text;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Reads comments from the array under "comments" or "items". Body comes from "body" or
        /// else "text".
        /// </summary>
        private static LabCommentItem[] ParseComments(string json)
        {
            var list = new List<LabCommentItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!TryArray(root, out arr, "comments", "items")) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    list.Add(new LabCommentItem
                    {
                        Id = ToInt(d, "id"),
                        Body = FirstStr(d, "body", "text"),
                        Nickname = Str(d, "nickname"),
                        Mine = ToBool(d, "mine")
                    });
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Reads entries from the array under "entries" or "items". Term names are accepted in
        /// camelCase or snake_case.
        /// </summary>
        private static GlossaryEntryItem[] ParseGlossaryEntries(string json)
        {
            var list = new List<GlossaryEntryItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!TryArray(root, out arr, "entries", "items")) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    list.Add(new GlossaryEntryItem
                    {
                        Id = ToInt(d, "id"),
                        SourceTerm = FirstStr(d, "sourceTerm", "source_term"),
                        ItalianTerm = FirstStr(d, "italianTerm", "italian_term"),
                        Notes = Str(d, "notes")
                    });
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Reads admin rows from the array under "proposals" or "items". gameId and the term fields
        /// are accepted in camelCase or snake_case.
        /// </summary>
        private static GlossaryProposalAdminItem[] ParseGlossaryAdmin(string json)
        {
            var list = new List<GlossaryProposalAdminItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!TryArray(root, out arr, "proposals", "items")) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    list.Add(new GlossaryProposalAdminItem
                    {
                        Id = ToInt(d, "id"),
                        GameId = FirstStr(d, "gameId", "game_id"),
                        SourceTerm = FirstStr(d, "sourceTerm", "source_term"),
                        ItalianTerm = FirstStr(d, "italianTerm", "italian_term"),
                        Notes = Str(d, "notes"),
                        Status = Str(d, "status"),
                        Nickname = Str(d, "nickname")
                    });
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Tries the keys in order and returns the first value that is a collection, excluding
        /// strings because they are also IEnumerable. Example: {"strings":"none","items":[1]} skips
        /// "strings" and returns the "items" list. arr is null whenever the method returns false.
        /// </summary>
        private static bool TryArray(Dictionary<string, object> root, out object arr, params string[] keys)
        {
            arr = null;
            foreach (var k in keys)
            {
                object v;
                if (root.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                {
                    arr = v;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the text of the first key whose value is non-empty. An empty-string "body"
        /// therefore falls through to "text". Gives "" when no key has text.
        /// </summary>
        private static string FirstStr(Dictionary<string, object> d, params string[] keys)
        {
            foreach (var k in keys)
            {
                var s = Str(d, k);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return "";
        }

        /// <summary>
        /// A missing or null key gives "". Any other value gives its Convert.ToString text.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Parses the value's text form, so 5 and "5" both give 5. Missing, null or non-integral
        /// values give 0.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            int n;
            return int.TryParse(Convert.ToString(v), out n) ? n : 0;
        }

        /// <summary>
        /// Accepts a real bool, an integer (nonzero is true, so 2 gives true and "0" gives false),
        /// or "true"/"false" in any letter case. Anything else, such as "yes", gives false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            int n;
            if (int.TryParse(Convert.ToString(v), out n)) return n != 0;
            bool b;
            return bool.TryParse(Convert.ToString(v), out b) && b;
        }

        /// <summary>
        /// Scans the raw reply instead of deserializing it. It finds the first quoted key in any
        /// letter case, then the next colon, skips spaces and tabs, and reads a run of digits and
        /// minus signs. Example: {"id": 42} gives 42. {"id":"42"} stops at the quote, parses an
        /// empty run and gives 0, and so does a newline after the colon.
        /// </summary>
        private static int ExtractInt(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0;
            var pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return 0;
            int colon = json.IndexOf(':', i + pat.Length);
            if (colon < 0) return 0;
            int start = colon + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            int v;
            return int.TryParse(json.Substring(start, end - start), out v) ? v : 0;
        }

        /// <summary>
        /// Same scan as ExtractInt. It returns true when the text after the colon, with leading
        /// whitespace removed, starts with "true" in any letter case or with "1". So "voted": true
        /// and "voted":1 both give true, while false or a missing key give false.
        /// </summary>
        private static bool ExtractBool(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            var pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            int colon = json.IndexOf(':', i + pat.Length);
            if (colon < 0) return false;
            var rest = json.Substring(colon + 1).TrimStart();
            return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase)
                   || rest.StartsWith("1");
        }

        /// <summary>
        /// Builds a quoted JSON string literal, treating null as "". Backslashes are doubled first,
        /// so the backslashes added by the later replacements are not doubled again. For example,
        /// a"b becomes "a\"b". Only backslash, quote, CR, LF and tab are escaped.
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                       .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }
    }
}
