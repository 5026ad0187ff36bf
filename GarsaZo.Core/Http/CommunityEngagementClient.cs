/*
 * Talks to the hub's community endpoints and turns their JSON into plain objects for missions,
 * activity, followed games, calls to action and weekly stats. The four request methods build a URL
 * with CombineUrl from an ApiPaths entry and send it through LauncherHttpClient.SendJson. The
 * methods that return a result object fill Error on failure with the response's own text or a
 * fixed Italian message. Successful bodies are decoded by JavaScriptSerializer into dictionaries
 * and read through the Str, ToInt and ToBool helpers, which turn missing or null values into empty
 * defaults. ParseDashboard is the shared decoder, and ListActivity rewraps its extracted array so
 * it can reuse it. Parse errors are swallowed, so callers get partial or empty data rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Filled by ParseDashboard from each object in the missions array; absent keys leave strings
    /// empty, numbers 0 and CanClaim false.
    /// </summary>
    public sealed class CommunityMissionItem
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int TargetCount { get; set; }
        public int Progress { get; set; }
        public int RewardPoints { get; set; }
        public string Status { get; set; }
        public bool CanClaim { get; set; }
    }

    /// <summary>
    /// Built from entries of an activity array, either inside a full dashboard or the standalone
    /// feed from ListActivity.
    /// </summary>
    public sealed class CommunityActivityItem
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public string ActorNickname { get; set; }
        public string GameId { get; set; }
        public string Message { get; set; }
        public string CreatedAt { get; set; }
    }

    public sealed class CommunityCtaItem
    {
        public string Code { get; set; }
        public string Label { get; set; }
        public string Href { get; set; }
        public string TimeHint { get; set; }
    }

    /// <summary>
    /// Built only when homeNeeds is a JSON object; Bullets then starts empty and PrimaryCta stays
    /// null unless primaryCta is itself an object.
    /// </summary>
    public sealed class CommunityHomeNeeds
    {
        public string Greeting { get; set; }
        public string Headline { get; set; }
        public string[] Bullets { get; set; }
        public CommunityCtaItem PrimaryCta { get; set; }
    }

    /// <summary>
    /// ParseDashboard sets the five arrays to non-null values from the start, while WeekKey,
    /// Profile and HomeNeeds stay null unless their keys are present with the right shape.
    /// </summary>
    public sealed class CommunityDashboard
    {
        public string WeekKey { get; set; }
        public CommunityProfile Profile { get; set; }
        public CommunityMissionItem[] Missions { get; set; }
        public CommunityActivityItem[] Activity { get; set; }
        public string[] Follows { get; set; }
        public CommunityCtaItem[] CallsToAction { get; set; }
        public CommunityCtaItem[] MicroTasks { get; set; }
        public CommunityHomeNeeds HomeNeeds { get; set; }
        public int WeekPointsClaimed { get; set; }
        public int WeekMissionsClaimed { get; set; }
    }

    /// <summary>
    /// Status holds the status from the response, or 401 set locally when no token is given;
    /// Dashboard is left null whenever Ok is false.
    /// </summary>
    public sealed class CommunityDashboardResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public CommunityDashboard Dashboard { get; set; }
    }

    /// <summary>
    /// Points and AlreadyClaimed are read from a successful claim body and keep 0 and false when
    /// absent or unreadable.
    /// </summary>
    public sealed class CommunityClaimResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Points { get; set; }
        public bool AlreadyClaimed { get; set; }
    }

    /// <summary>
    /// Items never ends up null: it starts empty and ListActivity replaces it only with a non-null
    /// array.
    /// </summary>
    public sealed class CommunityActivityResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public CommunityActivityItem[] Items { get; set; }
    }

    public static class CommunityEngagementClient
    {
        /// <summary>
        /// The request carries a null token, and limit goes into the query unchecked, e.g. limit 20
        /// appends ?limit=20 to the activity path.
        /// </summary>
        public static CommunityActivityResult ListActivity(string hubBase, int limit = 20)
        {
            var result = new CommunityActivityResult { Items = new CommunityActivityItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityActivity + "?limit=" + limit.ToString());
            var response = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Feed non raggiungibile." : response.Error;
                return result;
            }
            // Ok is set before parsing, so an unreadable body still gives Ok with an empty list.
            // The activity array is cut out and rewrapped as {"activity":[...]} so
            // ParseDashboard's activity branch decodes it and no other dashboard key is read.
            result.Ok = true;
            var dash = ParseDashboard("{\"activity\":" + ExtractJsonArray(response.BodyText, "activity") + "}");
            result.Items = dash.Activity ?? new CommunityActivityItem[0];
            return result;
        }

        /// <summary>
        /// Returns the JSON text of the value under key, or "[]" when the body is empty,
        /// unparseable, not an object or lacks the key. For {"activity":[{"id":1}],"x":2} and key
        /// activity it returns [{"id":1}]. A non-array value comes back as is, e.g. a JSON null
        /// yields null, which ParseDashboard then ignores.
        /// </summary>
        private static string ExtractJsonArray(string json, string key)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "[]";
            }
            try
            {
                // MaxJsonLength is raised to int.MaxValue so large bodies are not rejected by the
                // serializer's default size limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object value;
                if (root != null && root.TryGetValue(key, out value))
                {
                    return serializer.Serialize(value);
                }
            }
            catch
            {
            }
            return "[]";
        }

        public static CommunityDashboardResult GetDashboard(string hubBase, string token)
        {
            var result = new CommunityDashboardResult { Status = 0 };
            // No request is made without a token; the result reports Status 401 with Ok false.
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi per continuare.";
                result.Status = 401;
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityDashboard);
            var response = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            // Status is copied before the Ok check so failed calls still expose the response's
            // status.
            result.Status = response.Status;
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Dashboard non raggiungibile." : response.Error;
                return result;
            }
            result.Ok = true;
            result.Dashboard = ParseDashboard(response.BodyText);
            return result;
        }

        public static CommunityClaimResult ClaimMission(string hubBase, string token, int missionId)
        {
            var result = new CommunityClaimResult();
            // A missing token or a missionId of zero or less fails at once with no request sent.
            if (string.IsNullOrEmpty(token) || missionId <= 0)
            {
                result.Error = "Missione non valida.";
                return result;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityMissionClaim(missionId));
            var response = LauncherHttpClient.SendJson("POST", url, "{}", token, LauncherHttpClient.JsonTimeoutSeconds);
            // Ok mirrors the HTTP outcome only; the body parse below cannot turn it false.
            result.Ok = response.Ok;
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Riscatto non riuscito." : response.Error;
                return result;
            }
            // Fields are read in order: if points fails to convert, the exception also skips
            // alreadyClaimed, leaving it false while Ok stays true.
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(response.BodyText) as Dictionary<string, object>;
                if (root != null)
                {
                    object pts;
                    if (root.TryGetValue("points", out pts) && pts != null)
                    {
                        result.Points = Convert.ToInt32(pts);
                    }
                    object already;
                    if (root.TryGetValue("alreadyClaimed", out already) && already != null)
                    {
                        result.AlreadyClaimed = Convert.ToBoolean(already);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Following sends POST and unfollowing sends DELETE on the same per-game path. Returns
        /// false without a request when token or gameId is empty, otherwise the response's Ok.
        /// </summary>
        public static bool SetFollow(string hubBase, string token, string gameId, bool follow)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(gameId))
            {
                return false;
            }
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityGameFollow(gameId));
            var response = LauncherHttpClient.SendJson(follow ? "POST" : "DELETE", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            return response.Ok;
        }

        /// <summary>
        /// Reads each top-level key on its own and keeps defaults where a key is absent or has the
        /// wrong shape. An exception stops parsing but keeps what was already filled: a failure
        /// inside the missions loop leaves Missions empty yet WeekKey and Profile set.
        /// </summary>
        public static CommunityDashboard ParseDashboard(string json)
        {
            // Arrays start empty so consumers can iterate without null checks, even after a parse
            // failure.
            var dash = new CommunityDashboard
            {
                Missions = new CommunityMissionItem[0],
                Activity = new CommunityActivityItem[0],
                Follows = new string[0],
                CallsToAction = new CommunityCtaItem[0],
                MicroTasks = new CommunityCtaItem[0]
            };
            if (string.IsNullOrEmpty(json))
            {
                return dash;
            }
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                // A body whose root is a JSON array or scalar rather than an object yields the
                // empty dashboard.
                if (root == null)
                {
                    return dash;
                }
                object weekKey;
                if (root.TryGetValue("weekKey", out weekKey) && weekKey != null)
                {
                    dash.WeekKey = Convert.ToString(weekKey);
                }
                object profileObj;
                if (root.TryGetValue("profile", out profileObj) && profileObj is Dictionary<string, object>)
                {
                    // The profile object is re-serialized and wrapped in an ok/profile envelope
                    // before being handed to CommunityClient.ParseProfile.
                    var profileJson = "{\"ok\":true,\"profile\":" + serializer.Serialize(profileObj) + "}";
                    dash.Profile = CommunityClient.ParseProfile(profileJson);
                }
                object missionsObj;
                // JavaScriptSerializer yields object[] for JSON arrays; entries that are not
                // objects are skipped, so the result can be shorter than the JSON list.
                if (root.TryGetValue("missions", out missionsObj) && missionsObj is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityMissionItem>();
                    foreach (var m in (System.Collections.IEnumerable)missionsObj)
                    {
                        var d = m as Dictionary<string, object>;
                        if (d != null)
                        {
                            list.Add(new CommunityMissionItem
                            {
                                Id = ToInt(d, "id"),
                                Code = Str(d, "code"),
                                Kind = Str(d, "kind"),
                                Title = Str(d, "title"),
                                Description = Str(d, "description"),
                                TargetCount = ToInt(d, "targetCount"),
                                Progress = ToInt(d, "progress"),
                                RewardPoints = ToInt(d, "rewardPoints"),
                                Status = Str(d, "status"),
                                CanClaim = ToBool(d, "canClaim")
                            });
                        }
                    }
                    dash.Missions = list.ToArray();
                }
                object actObj;
                if (root.TryGetValue("activity", out actObj) && actObj is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityActivityItem>();
                    foreach (var a in (System.Collections.IEnumerable)actObj)
                    {
                        var d = a as Dictionary<string, object>;
                        if (d != null)
                        {
                            list.Add(new CommunityActivityItem
                            {
                                Id = ToInt(d, "id"),
                                Kind = Str(d, "kind"),
                                ActorNickname = Str(d, "actorNickname"),
                                GameId = Str(d, "gameId"),
                                Message = Str(d, "message"),
                                CreatedAt = Str(d, "createdAt")
                            });
                        }
                    }
                    dash.Activity = list.ToArray();
                }
                object followsObj;
                // Strings are excluded because a string is itself IEnumerable and would be split
                // into one entry per character. Null entries are dropped and the rest go through
                // Convert.ToString, so numeric ids become text.
                if (root.TryGetValue("follows", out followsObj) && followsObj is System.Collections.IEnumerable && !(followsObj is string))
                {
                    var list = new List<string>();
                    foreach (var g in (System.Collections.IEnumerable)followsObj)
                    {
                        if (g != null)
                        {
                            list.Add(Convert.ToString(g));
                        }
                    }
                    dash.Follows = list.ToArray();
                }
                object ctaObj;
                if (root.TryGetValue("callsToAction", out ctaObj) && ctaObj is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityCtaItem>();
                    foreach (var c in (System.Collections.IEnumerable)ctaObj)
                    {
                        var d = c as Dictionary<string, object>;
                        if (d != null)
                        {
                            list.Add(new CommunityCtaItem
                            {
                                Code = Str(d, "code"),
                                Label = Str(d, "label"),
                                Href = Str(d, "href"),
                                TimeHint = Str(d, "timeHint")
                            });
                        }
                    }
                    dash.CallsToAction = list.ToArray();
                }
                object microObj;
                // microTasks share the call-to-action shape and are mapped field by field in the
                // same way.
                if (root.TryGetValue("microTasks", out microObj) && microObj is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityCtaItem>();
                    foreach (var c in (System.Collections.IEnumerable)microObj)
                    {
                        var d = c as Dictionary<string, object>;
                        if (d != null)
                        {
                            list.Add(new CommunityCtaItem
                            {
                                Code = Str(d, "code"),
                                Label = Str(d, "label"),
                                Href = Str(d, "href"),
                                TimeHint = Str(d, "timeHint")
                            });
                        }
                    }
                    dash.MicroTasks = list.ToArray();
                }
                object needsObj;
                if (root.TryGetValue("homeNeeds", out needsObj) && needsObj is Dictionary<string, object>)
                {
                    var d = (Dictionary<string, object>)needsObj;
                    var hn = new CommunityHomeNeeds
                    {
                        Greeting = Str(d, "greeting"),
                        Headline = Str(d, "headline"),
                        Bullets = new string[0]
                    };
                    object bulletsObj;
                    // Bullets follow the same rule as follows: a bare string is refused and null
                    // entries are dropped.
                    if (d.TryGetValue("bullets", out bulletsObj) && bulletsObj is System.Collections.IEnumerable && !(bulletsObj is string))
                    {
                        var bl = new List<string>();
                        foreach (var b in (System.Collections.IEnumerable)bulletsObj)
                        {
                            if (b != null)
                            {
                                bl.Add(Convert.ToString(b));
                            }
                        }
                        hn.Bullets = bl.ToArray();
                    }
                    object cta;
                    if (d.TryGetValue("primaryCta", out cta) && cta is Dictionary<string, object>)
                    {
                        var c = (Dictionary<string, object>)cta;
                        hn.PrimaryCta = new CommunityCtaItem
                        {
                            Code = Str(c, "code"),
                            Label = Str(c, "label"),
                            Href = Str(c, "href"),
                            TimeHint = Str(c, "timeHint")
                        };
                    }
                    dash.HomeNeeds = hn;
                }
                object statsObj;
                // Both weekly counters stay 0 when weekStats or either of its keys is missing.
                if (root.TryGetValue("weekStats", out statsObj) && statsObj is Dictionary<string, object>)
                {
                    var st = (Dictionary<string, object>)statsObj;
                    dash.WeekPointsClaimed = ToInt(st, "pointsClaimed");
                    dash.WeekMissionsClaimed = ToInt(st, "missionsClaimed");
                }
            }
            catch
            {
            }
            return dash;
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so parsed string fields
        /// are never null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null)
            {
                return "";
            }
            return Convert.ToString(v);
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional numbers, which JavaScriptSerializer delivers as
        /// decimal: 3.7 becomes 4, and the text "12" becomes 12. Non-numeric text or an
        /// out-of-range value throws and maps to 0.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null)
            {
                return 0;
            }
            try { return Convert.ToInt32(v); } catch { return 0; }
        }

        /// <summary>
        /// Accepts a real bool or the text forms True, true and 1. An integer 1 also passes because
        /// it converts to "1", while "yes" or 2 give false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null)
            {
                return false;
            }
            if (v is bool)
            {
                return (bool)v;
            }
            return Convert.ToString(v) == "True" || Convert.ToString(v) == "true" || Convert.ToString(v) == "1";
        }
    }
}
