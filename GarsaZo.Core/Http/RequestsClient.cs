/*
 * Client-side helpers for community translation requests: text and list utilities over
 * TranslationRequest arrays, plus three hub calls made through LauncherHttpClient.SendJson. List
 * fetches the "requests" array and parses it with JavaScriptSerializer. Create and ToggleVote
 * first check the token and input locally, then send a hand-built JSON body and read single keys
 * from the reply by scanning its text. The three hub calls keep no state between calls and report
 * failures through Ok and Error on a fresh result object. Filter, SortByVotes and TopVoted all
 * take and return plain arrays, so they can be applied to a List result's Items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Richiesta di traduzione della community.
    /// </summary>
    public sealed class TranslationRequest
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Platform { get; set; }
        public string Notes { get; set; }
        public string Nickname { get; set; }
        /// <summary>
        /// Holds the raw text from the hub. ShortDate keeps only its first 10 characters, and
        /// SortByVotes compares it ordinally, which follows date order only while every value has
        /// the same fixed-width ISO format.
        /// </summary>
        public string CreatedAt { get; set; }
        public int Votes { get; set; }
        public bool Voted { get; set; }
        /// <summary>
        /// VoteActionText checks this before Voted, so a user's own request shows "Tua" even when
        /// Voted is also true.
        /// </summary>
        public bool Mine { get; set; }
    }

    /// <summary>
    /// Result of List. Items is never null and stays empty when the request fails or the body can't
    /// be read.
    /// </summary>
    public sealed class RequestsListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public TranslationRequest[] Items { get; set; }
    }

    /// <summary>
    /// Result of Create and ToggleVote. Status is set to 401 or 400 by hand when a local check
    /// fails, is left at 0 by ToggleVote's id check, and otherwise copies SendJson's status. Id,
    /// Voted and Votes are filled only on success, except that ToggleVote sets Id from the start.
    /// </summary>
    public sealed class RequestMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public int Id { get; set; }
        public bool Voted { get; set; }
        public int Votes { get; set; }
        /// <summary>
        /// Set only by Create on failure, when the reply holds an "existing" object; otherwise
        /// null.
        /// </summary>
        public TranslationRequest Existing { get; set; }
    }

    public static class RequestsClient
    {
        // PC-first: la piattaforma non si sceglie piu, le richieste sono PC.
        public const string FixedPlatform = "PC";

        /// <summary>
        /// Trims first, so a title that has one character after trimming fails, and null counts as
        /// empty.
        /// </summary>
        public static bool IsTitleValid(string title)
        {
            var t = (title ?? "").Trim();
            return t.Length >= 2 && t.Length <= 80;
        }

        // Normalizzazione per il confronto tra titoli (senza accenti e punteggiatura).
        public static string NormalizeTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return "";
            }
            // FormD splits an accented letter into its base letter plus combining marks, which the
            // loop drops. For example, "Café: Ópera!" becomes "Cafe: Opera!", then "cafe: opera!",
            // then "cafe opera" after the regex steps.
            var decomposed = title.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            var folded = sb.ToString().ToLowerInvariant();
            // Any run of characters outside a-z and 0-9 becomes one space, including letters with
            // no ASCII base form such as ß, so "straße" becomes "stra e".
            folded = Regex.Replace(folded, @"[^a-z0-9]+", " ");
            // Collapses the leftover spaces and trims, so titles that differ only in spacing or in
            // punctuation at either end compare equal.
            folded = Regex.Replace(folded, @"\s+", " ").Trim();
            return folded;
        }

        public static string VotesText(int n)
        {
            // Only exactly 1 takes the singular, so 0 reads as "0 voti".
            return n == 1 ? "1 voto" : n + " voti";
        }

        public static string VoteActionText(TranslationRequest v)
        {
            if (v == null)
            {
                return "Vota";
            }
            if (v.Mine)
            {
                return "Tua";
            }
            return v.Voted ? "Votata" : "Vota";
        }

        public static string ShortDate(string iso)
        {
            var s = iso ?? "";
            // Keeps the first 10 characters, which is the yyyy-MM-dd part of an ISO 8601
            // timestamp. Shorter input comes back unchanged, and null comes back as "".
            return s.Length >= 10 ? s.Substring(0, 10) : s;
        }

        public static TranslationRequest[] Filter(TranslationRequest[] elenco, string query)
        {
            // With a blank query the input array itself is returned, null entries included, and a
            // null input becomes an empty array. Only the matching path skips nulls and builds a
            // new array.
            var list = elenco ?? new TranslationRequest[0];
            var q = (query ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0)
            {
                return list;
            }
            var matched = new List<TranslationRequest>();
            foreach (var r in list)
            {
                if (r == null)
                {
                    continue;
                }
                // Title and platform are joined with a space and searched case-insensitively, so
                // the query "halo pc" matches a request titled "Halo" on platform "PC". A null
                // Title or Platform adds nothing to the text.
                var hay = (r.Title + " " + r.Platform).ToLowerInvariant();
                if (hay.Contains(q))
                {
                    matched.Add(r);
                }
            }
            return matched.ToArray();
        }

        // Piu votate per prime (a parita: piu recenti).
        public static TranslationRequest[] SortByVotes(TranslationRequest[] elenco)
        {
            // Sorts a copy that leaves out null entries, so the caller's array keeps its order and
            // the comparer never sees null.
            var list = new List<TranslationRequest>();
            if (elenco != null)
            {
                foreach (var r in elenco)
                {
                    if (r != null)
                    {
                        list.Add(r);
                    }
                }
            }
            list.Sort((a, b) =>
            {
                var byVotes = b.Votes.CompareTo(a.Votes);
                if (byVotes != 0)
                {
                    return byVotes;
                }
                // Ties are broken by CreatedAt in descending ordinal order, which puts the newest
                // first for ISO strings, and a missing date counts as "" and goes last. List.Sort
                // is not stable, so items equal on both keys may come out in any order.
                return string.Compare(b.CreatedAt ?? "", a.CreatedAt ?? "", StringComparison.Ordinal);
            });
            return list.ToArray();
        }

        public static TranslationRequest[] TopVoted(TranslationRequest[] elenco, int limit)
        {
            // Clamps limit to the range 1 to 20: 0 or below gives 1, and 50 gives 20.
            var capped = Math.Max(1, Math.Min(20, limit));
            var sorted = SortByVotes(elenco);
            if (sorted.Length <= capped)
            {
                return sorted;
            }
            var outItems = new TranslationRequest[capped];
            Array.Copy(sorted, outItems, capped);
            return outItems;
        }

        public static RequestsListResult List(string hubBase, string bearerToken)
        {
            var result = new RequestsListResult { Items = new TranslationRequest[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Requests());
            // The token is passed on as given; unlike Create and ToggleVote, List does not check
            // it.
            var o = LauncherHttpClient.SendJson("GET", url, null, bearerToken, LauncherHttpClient.JsonTimeoutSeconds);
            if (!o.Ok)
            {
                result.Error = string.IsNullOrEmpty(o.Error) ? "Non riesco a leggere le richieste." : o.Error;
                return result;
            }
            result.Ok = true;
            // ParseList never throws and returns an empty array for an unreadable body, so Ok can
            // be true with no items.
            result.Items = ParseList(o.BodyText);
            return result;
        }

        public static RequestMutateResult Create
            (string hubBase, string bearerToken, string title, string notes)
        {
            var r = new RequestMutateResult();
            // Both local checks return before any request is sent.
            if (string.IsNullOrEmpty(bearerToken))
            {
                r.Error = "Accedi o registrati per chiedere una traduzione.";
                r.Status = 401;
                return r;
            }
            if (!IsTitleValid(title))
            {
                r.Error = "Il titolo deve avere tra 2 e 80 caratteri.";
                r.Status = 400;
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Requests());
            // The body is built by hand through JsonStr. Title and notes are trimmed, and platform
            // is always FixedPlatform.
            var body = "{\"title\":" + JsonStr((title ?? "").Trim())
                     + ",\"platform\":" + JsonStr(FixedPlatform)
                     + ",\"notes\":" + JsonStr((notes ?? "").Trim()) + "}";
            var o = LauncherHttpClient.SendJson("POST", url, body, bearerToken, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = o.Status;
            if (!o.Ok)
            {
                r.Error = string.IsNullOrEmpty(o.Error) ? "Invio non riuscito." : o.Error;
                // Even when the request is refused, the reply body is still read for an "existing"
                // request.
                r.Existing = TryParseExisting(o.BodyText);
                return r;
            }
            r.Ok = true;
            // The new id comes from a text scan and is 0 if "id" is missing or not a bare integer.
            r.Id = ExtractInt(o.BodyText, "id");
            return r;
        }

        public static RequestMutateResult ToggleVote(string hubBase, string bearerToken, int id)
        {
            var r = new RequestMutateResult { Id = id };
            if (string.IsNullOrEmpty(bearerToken))
            {
                r.Error = "Accedi o registrati per votare.";
                r.Status = 401;
                return r;
            }
            if (id <= 0)
            {
                r.Error = "Richiesta non valida.";
                return r;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Requests(id.ToString(), true));
            // Sends an empty JSON object. The vote state and the count after the toggle are then
            // taken from the reply's "voted" and "votes" keys.
            var o = LauncherHttpClient.SendJson("POST", url, "{}", bearerToken, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = o.Status;
            if (!o.Ok)
            {
                r.Error = string.IsNullOrEmpty(o.Error) ? "Non riesco a registrare il voto." : o.Error;
                return r;
            }
            r.Ok = true;
            r.Voted = ExtractBool(o.BodyText, "voted");
            r.Votes = ExtractInt(o.BodyText, "votes");
            return r;
        }

        /// <summary>
        /// Expects an object with a "requests" array of objects. Invalid JSON or any other shape
        /// gives an empty array, and entries that are not objects are skipped.
        /// </summary>
        public static TranslationRequest[] ParseList(string json)
        {
            var list = new List<TranslationRequest>();
            if (string.IsNullOrEmpty(json))
            {
                return list.ToArray();
            }
            try
            {
                // Raising MaxJsonLength stops the serializer's default size limit from rejecting
                // long lists.
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }
                object reqs;
                if (!root.TryGetValue("requests", out reqs) || !(reqs is System.Collections.IEnumerable))
                {
                    return list.ToArray();
                }
                foreach (var entry in (System.Collections.IEnumerable)reqs)
                {
                    var d = entry as Dictionary<string, object>;
                    if (d == null)
                    {
                        continue;
                    }
                    list.Add(ParseOne(d));
                }
            }
            catch
            {
            }
            // Parse errors are swallowed, and entries added before a failure are still returned.
            return list.ToArray();
        }

        private static TranslationRequest ParseOne(Dictionary<string, object> d)
        {
            var r = new TranslationRequest
            {
                Title = Str(d, "title"),
                Platform = Str(d, "platform"),
                Notes = Str(d, "notes"),
                Nickname = Str(d, "nickname"),
                CreatedAt = Str(d, "createdAt")
            };
            // Accepts both createdAt and created_at, and uses the first when it is not empty.
            if (string.IsNullOrEmpty(r.CreatedAt))
            {
                r.CreatedAt = Str(d, "created_at");
            }
            r.Id = ToInt(d, "id");
            r.Votes = ToInt(d, "votes");
            r.Voted = ToBool(d, "voted");
            r.Mine = ToBool(d, "mine");
            return r;
        }

        /// <summary>
        /// Returns null for empty or invalid JSON, a missing "existing" key, or a value that is not
        /// an object.
        /// </summary>
        private static TranslationRequest TryParseExisting(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                var ser = new JavaScriptSerializer();
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return null;
                }
                object ex;
                if (!root.TryGetValue("existing", out ex))
                {
                    return null;
                }
                var d = ex as Dictionary<string, object>;
                return d == null ? null : ParseOne(d);
            }
            catch
            {
                return null;
            }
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

        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null)
            {
                return 0;
            }
            int n;
            // Parses the text form, so integers and numeric strings such as "12" work, while a
            // fractional value like 3.5 gives 0.
            if (!int.TryParse(Convert.ToString(o), out n))
            {
                return 0;
            }
            return n;
        }

        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null)
            {
                return false;
            }
            // A real boolean is used as it is. Numbers and numeric strings count as true when not
            // zero, and "true" or "false" text is parsed case-insensitively. Anything else is
            // false.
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
        /// Reads one integer without a JSON parser. It finds the first case-insensitive match of
        /// the quoted key anywhere in the text, moves to the next colon, skips spaces and tabs, and
        /// takes the run of digits and minus signs. For {"ok":true,"id": 42} and key id this gives
        /// 42. A quoted value such as "42", or a line break before the number, leaves an empty run,
        /// which int.TryParse turns into 0.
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
        /// Finds the key and colon the same way as ExtractInt, then skips any whitespace and checks
        /// only how the value starts. Values starting with true (in any case) or with 1, such as
        /// 10, give true; false, 0, null or a missing key give false.
        /// </summary>
        private static bool ExtractBool(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            var pattern = "\"" + key + "\"";
            var idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return false;
            }
            var colon = json.IndexOf(':', idx + pattern.Length);
            if (colon < 0)
            {
                return false;
            }
            var rest = json.Substring(colon + 1).TrimStart();
            return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase)
                   || rest.StartsWith("1");
        }

        /// <summary>
        /// Escapes backslashes before quotes so the backslashes added for quotes are not doubled
        /// again, then CR, LF and tab. Other control characters are copied unchanged.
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
