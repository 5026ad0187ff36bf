/*
 * Fetches the public leaderboard from the hub without a token and turns the JSON into ranked
 * entries. List builds the URL through ApiPaths.Leaderboard and sends a GET through
 * LauncherHttpClient.SendJson. On success it hands the body to Parse; on failure it returns Ok
 * false with an error and an empty array. Parse walks a "users" array, numbers the entries by
 * their position and fills missing fields from alternative keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public sealed class LeaderboardEntry
    {
        public int Id { get; set; }
        public string Nickname { get; set; }
        public int Score { get; set; }
        public int Rank { get; set; }
        public bool HasAvatar { get; set; }
    }

    public sealed class LeaderboardResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public LeaderboardEntry[] Users { get; set; }
    }

    public static class LeaderboardClient
    {
        public static LeaderboardResult List(string hubBase, int limit = 20)
        {
            // Users starts as an empty array, so callers get no null even when the request fails.
            LeaderboardResult res = new LeaderboardResult { Users = new LeaderboardEntry[0] };
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.Leaderboard(limit));
            ApiJsonResult r = LauncherHttpClient.SendJson("GET", url, null, null);
            if (!r.Ok)
            {
                res.Error = string.IsNullOrEmpty(r.Error) ? "Classifica non raggiungibile." : r.Error;
                return res;
            }
            res.Ok = true;
            res.Users = Parse(r.BodyText);
            return res;
        }

        public static LeaderboardEntry[] Parse(string json)
        {
            List<LeaderboardEntry> list = new List<LeaderboardEntry>();
            if (string.IsNullOrEmpty(json)) return list.ToArray();
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                object root = ser.DeserializeObject(json);
                Dictionary<string, object> d = root as Dictionary<string, object>;
                if (d == null) return list.ToArray();
                object users;
                // A missing or non-array "users" value yields an empty list. A string value would
                // enumerate characters, which the loop skips as non-objects.
                if (!d.TryGetValue("users", out users) || !(users is IEnumerable)) return list.ToArray();
                int rank = 0;
                foreach (object o in (IEnumerable)users)
                {
                    Dictionary<string, object> u = o as Dictionary<string, object>;
                    if (u == null) continue;
                    // The rank counts only object entries, so skipped items leave no gaps. For
                    // example, [obj, 5, obj] gives ranks 1 and 2. Any rank field sent by the
                    // server is not read.
                    rank++;
                    LeaderboardEntry e = new LeaderboardEntry
                    {
                        Rank = rank,
                        Nickname = Str(u, "nickname"),
                        Id = ToInt(u, "id"),
                        Score = ToInt(u, "score"),
                        HasAvatar = ToBool(u, "hasAvatar")
                    };
                    // The fallback to "points" and then "votes" runs whenever the score is 0,
                    // including a genuine score of 0.
                    if (e.Score == 0) e.Score = ToInt(u, "points");
                    if (e.Score == 0) e.Score = ToInt(u, "votes");
                    if (string.IsNullOrEmpty(e.Nickname)) e.Nickname = Str(u, "name");
                    list.Add(e);
                }
            }
            catch { /* classifica vuota */ }
            // An exception part way through is swallowed, and the entries parsed before it are
            // still returned.
            return list.ToArray();
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            int n;
            // Goes through the value's string form. A fractional value such as 12.5 fails int
            // parsing and becomes 0.
            return int.TryParse(Convert.ToString(v), out n) ? n : 0;
        }

        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v);
            // Accepts a real bool, "1", or "true" in any case. Every other value is false.
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
