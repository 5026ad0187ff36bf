/*
 * Reads and manages community events on the hub. Players list them, while admins list, create and
 * change status through separate admin paths. Each request goes through
 * LauncherHttpClient.SendJson with the caller's token, and on failure Error is filled from the
 * response or a fixed Italian message. ParseList takes the events array and ParseOne the single
 * event object, and both map entries through ParseItem and this class's own Str, ToInt and ToBool
 * helpers. Parse errors are swallowed, so a successful call may still return an empty list or a
 * null Event.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public sealed class CommunityEventItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string GameId { get; set; }
        public string GoalMetric { get; set; }
        public int GoalValue { get; set; }
        public int CurrentValue { get; set; }
        public string Status { get; set; }
        public int MyContributions { get; set; }
        public int ContributorCount { get; set; }
        public int Percent { get; set; }
        public int RewardPoints { get; set; }
        public string EndAt { get; set; }
        public string RemainingLabel { get; set; }
        public bool IsCommunityGoal { get; set; }
    }

    public sealed class EventListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public CommunityEventItem[] Items { get; set; }
    }

    public sealed class EventMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public CommunityEventItem Event { get; set; }
    }

    public static class EventClient
    {
        /// <summary>
        /// The token is passed on unchecked, so a null or empty one still sends the request.
        /// </summary>
        public static EventListResult List(string hubBase, string token)
        {
            var result = new EventListResult { Items = new CommunityEventItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityEvents);
            var response = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Eventi non raggiungibili." : response.Error;
                return result;
            }
            result.Ok = true;
            result.Items = ParseList(response.BodyText);
            return result;
        }

        /// <summary>
        /// Same flow as List against the admin path; only the path and the fallback message differ.
        /// </summary>
        public static EventListResult ListAdmin(string hubBase, string token)
        {
            var result = new EventListResult { Items = new CommunityEventItem[0] };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityEvents);
            var response = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Eventi admin non raggiungibili." : response.Error;
                return result;
            }
            result.Ok = true;
            result.Items = ParseList(response.BodyText);
            return result;
        }

        public static EventMutateResult CreateAdmin(string hubBase, string token, string title, int goalValue, string description)
        {
            var result = new EventMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi come admin.";
                return result;
            }
            // gameId, goalMetric and status are fixed here, so every event created through this
            // method has the same game and metric and starts as ACTIVE. A null title or
            // description becomes an empty string, and goalValue is sent as given.
            var body = new Dictionary<string, object>
            {
                { "title", title ?? "" },
                { "description", description ?? "" },
                { "gameId", "aniimo" },
                { "goalMetric", "acceptedTranslations" },
                { "goalValue", goalValue },
                { "status", "ACTIVE" }
            };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityEvents);
            var serializer = new JavaScriptSerializer();
            var response = LauncherHttpClient.SendJson("POST", url, serializer.Serialize(body), token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Creazione non riuscita." : response.Error;
                return result;
            }
            result.Ok = true;
            // Event is null when the response has no event object, even though Ok is true.
            result.Event = ParseOne(response.BodyText);
            return result;
        }

        public static EventMutateResult PatchAdmin(string hubBase, string token, int id, string status)
        {
            var result = new EventMutateResult();
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi come admin.";
                return result;
            }
            // Only the new status is sent; a null status goes out as an empty string rather than
            // being left out.
            var body = new Dictionary<string, object> { { "status", status ?? "" } };
            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityEvent(id));
            var serializer = new JavaScriptSerializer();
            var response = LauncherHttpClient.SendJson("PATCH", url, serializer.Serialize(body), token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!response.Ok)
            {
                result.Error = string.IsNullOrEmpty(response.Error) ? "Aggiornamento non riuscito." : response.Error;
                return result;
            }
            result.Ok = true;
            result.Event = ParseOne(response.BodyText);
            return result;
        }

        /// <summary>
        /// Returns an empty array for a blank body, a root that is not an object, or a missing
        /// events key, and drops entries that are not objects. An exception mid-loop keeps the
        /// events already added.
        /// </summary>
        private static CommunityEventItem[] ParseList(string json)
        {
            var list = new List<CommunityEventItem>();
            if (string.IsNullOrEmpty(json))
            {
                return list.ToArray();
            }
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return list.ToArray();
                }
                object eventsObj;
                if (!root.TryGetValue("events", out eventsObj) || !(eventsObj is System.Collections.IEnumerable))
                {
                    return list.ToArray();
                }
                foreach (var raw in (System.Collections.IEnumerable)eventsObj)
                {
                    var item = ParseItem(raw as Dictionary<string, object>);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
            }
            catch
            {
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns null when the body is empty or unparseable, the root is not an object, the event
        /// key is missing, or the value under it is not an object.
        /// </summary>
        private static CommunityEventItem ParseOne(string json)
        {
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return null;
                }
                object evObj;
                if (root.TryGetValue("event", out evObj))
                {
                    return ParseItem(evObj as Dictionary<string, object>);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Null in gives null out, which ParseList uses to skip bad entries; missing fields become
        /// "", 0 or false.
        /// </summary>
        private static CommunityEventItem ParseItem(Dictionary<string, object> d)
        {
            if (d == null)
            {
                return null;
            }
            return new CommunityEventItem
            {
                Id = ToInt(d, "id"),
                Title = Str(d, "title"),
                Description = Str(d, "description"),
                GameId = Str(d, "gameId"),
                GoalMetric = Str(d, "goalMetric"),
                GoalValue = ToInt(d, "goalValue"),
                CurrentValue = ToInt(d, "currentValue"),
                Status = Str(d, "status"),
                MyContributions = ToInt(d, "myContributions"),
                ContributorCount = ToInt(d, "contributorCount"),
                Percent = ToInt(d, "percent"),
                RewardPoints = ToInt(d, "rewardPoints"),
                EndAt = Str(d, "endAt"),
                RemainingLabel = Str(d, "remainingLabel"),
                IsCommunityGoal = ToBool(d, "isCommunityGoal")
            };
        }

        /// <summary>
        /// Unlike the helpers in CommunityEngagementClient, these three assume a non-null
        /// dictionary, which ParseItem ensures before calling them.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return false;
            }
            if (v is bool)
            {
                return (bool)v;
            }
            var s = Convert.ToString(v);
            return s == "True" || s == "true" || s == "1";
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return "";
            }
            return Convert.ToString(v);
        }

        /// <summary>
        /// Parses the value's text with int.TryParse, so fractions are not rounded: 42 gives 42,
        /// but 12.5 or a value beyond the int range gives 0.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return 0;
            }
            int n;
            if (!int.TryParse(Convert.ToString(v), out n))
            {
                return 0;
            }
            return n;
        }
    }
}
