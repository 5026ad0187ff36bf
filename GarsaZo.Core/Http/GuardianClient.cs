/*
 * Wraps the hub's Guardian endpoints. Each public method combines hubBase with a path from
 * ApiPaths, sends one JSON request through LauncherHttpClient.SendJson with the shared timeout,
 * and turns the reply into a result object. On a failed call it fills Error with the server's
 * message, or an Italian fallback when that is empty, and leaves Ok false. Once the call succeeds,
 * Ok is set to true before any parsing, so a malformed body still reports success with an empty or
 * partial payload. Parsing goes through the private ParseList, FromDict, Str and ToInt helpers,
 * which turn missing or odd fields into "" or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public static class GuardianClient
    {
        /// <summary>
        /// Items starts as an empty array, so callers can iterate it on every path, including HTTP
        /// failure and an unparseable body. Each candidate's fields come from ToInt and Str, so a
        /// missing userId gives 0 and a missing nickname gives "".
        /// </summary>
        public static GuardianCandidatesResult ListCandidates(string hubBase, string token, string gameId)
        {
            var r = new GuardianCandidatesResult { Items = new GuardianCandidateItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityGuardianCandidates(gameId));
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Candidati non raggiungibili." : res.Error; return r; }
            r.Ok = true;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(res.BodyText) as Dictionary<string, object>;
                object arr;
                // A missing "candidates" key, or one that is not a collection, returns the already
                // successful result with its empty Items.
                if (root == null || !root.TryGetValue("candidates", out arr) || !(arr is System.Collections.IEnumerable)) return r;
                var list = new List<GuardianCandidateItem>();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // ReputationScore stays null when the key is absent, null, or not convertible
                    // to double, so callers can tell "no score" apart from a real 0.
                    double? rep = null;
                    object repObj;
                    if (d.TryGetValue("reputationScore", out repObj) && repObj != null)
                    {
                        try { rep = Convert.ToDouble(repObj); } catch { rep = null; }
                    }
                    list.Add(new GuardianCandidateItem
                    {
                        UserId = ToInt(d, "userId"),
                        Nickname = Str(d, "nickname"),
                        AcceptedOnGame = ToInt(d, "acceptedOnGame"),
                        ReputationScore = rep,
                        ReleaseCount = ToInt(d, "releaseCount"),
                        Reason = Str(d, "reason")
                    });
                }
                // Items is replaced only after the whole loop has finished, so an exception inside
                // the loop leaves the empty array in place.
                r.Items = list.ToArray();
            }
            catch { }
            return r;
        }

        public static GuardianListResult ListForGame(string hubBase, string gameId)
        {
            var r = new GuardianListResult { Items = new GuardianItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityGameGuardians(gameId));
            // The token argument is null, so this listing is requested without authentication.
            var res = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Guardian non raggiungibili." : res.Error; return r; }
            r.Ok = true;
            r.Items = ParseList(res.BodyText, "guardians");
            return r;
        }

        /// <summary>
        /// Same flow as ListForGame, but the request is authenticated and the array is read from
        /// the "guardianships" key of the reply.
        /// </summary>
        public static GuardianListResult ListMine(string hubBase, string token)
        {
            var r = new GuardianListResult { Items = new GuardianItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityMeGuardianships);
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Guardianship non raggiungibili." : res.Error; return r; }
            r.Ok = true;
            r.Items = ParseList(res.BodyText, "guardianships");
            return r;
        }

        public static GuardianListResult ListAdmin(string hubBase, string token)
        {
            var r = new GuardianListResult { Items = new GuardianItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityGuardians);
            var res = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Elenco Guardian non raggiungibile." : res.Error; return r; }
            r.Ok = true;
            r.Items = ParseList(res.BodyText, "guardians");
            return r;
        }

        /// <summary>
        /// The userId is written into the body as a plain integer, so it needs no JSON escaping.
        /// Guardian stays null unless the reply holds a "guardian" object, and a success without
        /// that object is still Ok.
        /// </summary>
        public static GuardianMutateResult Assign(string hubBase, string token, string gameId, int userId)
        {
            var r = new GuardianMutateResult();
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityGameGuardians(gameId));
            var body = "{\"userId\":" + userId.ToString() + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Assegnazione non riuscita." : res.Error; return r; }
            r.Ok = true;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(res.BodyText) as Dictionary<string, object>;
                object g;
                if (root != null && root.TryGetValue("guardian", out g))
                {
                    var d = g as Dictionary<string, object>;
                    if (d != null) r.Guardian = FromDict(d);
                }
            }
            catch { }
            return r;
        }

        public static GuardianMutateResult Revoke(string hubBase, string token, string gameId, int userId)
        {
            var r = new GuardianMutateResult();
            // The user to revoke is part of the URL built by ApiPaths, the DELETE carries no body,
            // and any reply body is ignored.
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityGameGuardian(gameId, userId));
            var res = LauncherHttpClient.SendJson("DELETE", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Revoca non riuscita." : res.Error; return r; }
            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Status is copied before the Ok check, so callers see the HTTP status on failure as well
        /// as on success.
        /// </summary>
        public static LabMutateResult Highlight(string hubBase, string token, int proposalId, bool highlighted)
        {
            var r = new LabMutateResult();
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabProposalHighlight(proposalId));
            var body = "{\"highlighted\":" + (highlighted ? "true" : "false") + "}";
            var res = LauncherHttpClient.SendJson("POST", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = res.Status;
            if (!res.Ok) { r.Error = string.IsNullOrEmpty(res.Error) ? "Evidenziazione non riuscita." : res.Error; return r; }
            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Shared by the three list methods. It reads the array under key and maps each object
        /// element through FromDict, skipping elements that are not objects. A string value is
        /// rejected explicitly because a string is itself IEnumerable. Deserialization errors are
        /// swallowed and whatever was collected so far is returned, so a malformed body yields an
        /// empty array, never null.
        /// </summary>
        private static GuardianItem[] ParseList(string json, string key)
        {
            var list = new List<GuardianItem>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return list.ToArray();
                object arr;
                if (!root.TryGetValue(key, out arr) || !(arr is System.Collections.IEnumerable) || arr is string) return list.ToArray();
                foreach (var o in (System.Collections.IEnumerable)arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d != null) list.Add(FromDict(d));
                }
            }
            catch { }
            return list.ToArray();
        }

        private static GuardianItem FromDict(Dictionary<string, object> d)
        {
            return new GuardianItem
            {
                UserId = ToInt(d, "userId"),
                Nickname = Str(d, "nickname"),
                GameId = Str(d, "gameId"),
                AssignedAt = Str(d, "assignedAt")
            };
        }

        /// <summary>
        /// A missing or null key gives "". Any other value gives its Convert.ToString text, so a
        /// numeric 7 becomes "7".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Parses the value's text form, so both 12 and "12" give 12. A missing or null key gives
        /// 0, and so does a value that is not a whole int, such as 3.5 or true.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            int n;
            return int.TryParse(Convert.ToString(v), out n) ? n : 0;
        }
    }
}
