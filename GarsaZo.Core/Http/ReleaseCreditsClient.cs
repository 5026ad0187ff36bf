/*
 * Fetches the contributor credits for one game release from the hub without a token and maps the
 * JSON into ReleaseCredits. Get makes no request when the game id or version is blank, and returns
 * the empty credits object with Ok false and no error. When the request fails, it returns that
 * empty object with an error message. Otherwise Parse builds the result. Parse reads the fields
 * either at the top level or inside a "credits" object, and keeps the arrays empty rather than
 * null when data is missing or malformed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public sealed class ReleaseContributorItem
    {
        public int UserId { get; set; }
        public string Nickname { get; set; }
        public string Role { get; set; }
        public int ContributionCount { get; set; }
    }

    /// <summary>
    /// ContributorCount and CorrectionCount come from server fields. They are not derived from the
    /// length of Contributors.
    /// </summary>
    public sealed class ReleaseCredits
    {
        public string GameId { get; set; }
        public string Version { get; set; }
        public ReleaseContributorItem[] Contributors { get; set; }
        public int ContributorCount { get; set; }
        public int CorrectionCount { get; set; }
        public string[] FeaturedNames { get; set; }
    }

    public sealed class ReleaseCreditsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public ReleaseCredits Credits { get; set; }
    }

    public static class ReleaseCreditsClient
    {
        public static ReleaseCreditsResult Get(string hubBase, string gameId, string version)
        {
            ReleaseCreditsResult res = new ReleaseCreditsResult
            {
                Credits = new ReleaseCredits { Contributors = new ReleaseContributorItem[0], FeaturedNames = new string[0] }
            };
            // Returns with Ok false and Error null, having sent no request.
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(version)) return res;
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityReleaseCredits(gameId, version));
            ApiJsonResult r = LauncherHttpClient.SendJson("GET", url, null, null);
            if (!r.Ok)
            {
                res.Error = string.IsNullOrEmpty(r.Error) ? "Crediti non disponibili." : r.Error;
                return res;
            }
            res.Ok = true;
            res.Credits = Parse(r.BodyText);
            return res;
        }

        public static ReleaseCredits Parse(string json)
        {
            ReleaseCredits c = new ReleaseCredits { Contributors = new ReleaseContributorItem[0], FeaturedNames = new string[0] };
            if (string.IsNullOrEmpty(json)) return c;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                object root = ser.DeserializeObject(json);
                Dictionary<string, object> d = root as Dictionary<string, object>;
                if (d == null) return c;
                object creditsObj;
                // When "credits" holds an object, every later field is read from inside it.
                // Otherwise the top-level object is used.
                if (d.TryGetValue("credits", out creditsObj) && creditsObj is Dictionary<string, object>)
                    d = (Dictionary<string, object>)creditsObj;
                c.GameId = Str(d, "gameId");
                c.Version = Str(d, "version");
                c.ContributorCount = ToInt(d, "contributorCount");
                c.CorrectionCount = ToInt(d, "correctionCount");

                object featured;
                // Null entries in "featuredNames" are dropped, and each remaining entry is
                // converted to text.
                if (d.TryGetValue("featuredNames", out featured) && featured is IEnumerable && !(featured is string))
                {
                    List<string> names = new List<string>();
                    foreach (object n in (IEnumerable)featured)
                        if (n != null) names.Add(Convert.ToString(n));
                    c.FeaturedNames = names.ToArray();
                }
                object contribObj;
                // Entries that are not objects are skipped. The array is assigned only after the
                // whole loop completes.
                if (d.TryGetValue("contributors", out contribObj) && contribObj is IEnumerable)
                {
                    List<ReleaseContributorItem> list = new List<ReleaseContributorItem>();
                    foreach (object o in (IEnumerable)contribObj)
                    {
                        Dictionary<string, object> u = o as Dictionary<string, object>;
                        if (u == null) continue;
                        list.Add(new ReleaseContributorItem
                        {
                            UserId = ToInt(u, "userId"),
                            Nickname = Str(u, "nickname"),
                            Role = Str(u, "role"),
                            ContributionCount = ToInt(u, "contributionCount")
                        });
                    }
                    c.Contributors = list.ToArray();
                }
            }
            catch { /* payload non valido => nessun collaboratore mostrato */ }
            // Fields assigned before an exception are kept. Contributors stays empty if the
            // exception hit while building that list, because the list is assigned only at the
            // end.
            return c;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
            // Convert.ToInt32 accepts numeric types and numeric strings, and rounds fractions to
            // the nearest integer, so 2.6 gives 3. A value that fails to convert or overflows
            // gives 0.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }
    }
}
