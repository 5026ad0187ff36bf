/*
 * Fetches community profiles from the hub, either the signed-in user's own profile or a public one
 * by nickname, and maps the JSON into a CommunityProfile tree. Both fetches share ParseProfile.
 * ParseProfile starts from a default profile with empty arrays and default level, stage and
 * reputation objects, then overwrites only the sections the reply supplies. Nested objects and
 * arrays are therefore never null. CommunityProfileResult carries an HTTP status, including a
 * locally set 401 or 404, so a missing sign-in and an unknown nickname can be told apart. The
 * numeric helpers convert with Convert rather than by parsing text.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// NextLevel and NextPoints stay null when the hub omits them or sends null, which keeps them
    /// distinct from a real 0.
    /// </summary>
    public sealed class CommunityLevelInfo
    {
        public int Level { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
        public int? NextLevel { get; set; }
        public int? NextPoints { get; set; }
    }

    /// <summary>
    /// The progress fields are set only when the stage has a progressToNext object. Otherwise they
    /// stay null.
    /// </summary>
    public sealed class CommunityStageInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string NextUnlock { get; set; }
        public int? ProgressCurrent { get; set; }
        public int? ProgressTarget { get; set; }
        public string ProgressLabel { get; set; }
    }

    public sealed class CommunityGuardianShowcase
    {
        public string GameId { get; set; }
        public string Title { get; set; }
        public int AcceptedOnGame { get; set; }
        public string ReputationLabel { get; set; }
    }

    /// <summary>
    /// Score stays null when the hub sends none, which keeps it distinct from a score of 0.
    /// </summary>
    public sealed class CommunityReputationInfo
    {
        public string Status { get; set; }
        public double? Score { get; set; }
        public int SampleSize { get; set; }
        public string Label { get; set; }
    }

    public sealed class CommunityBadgeItem
    {
        public string Code { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string EarnedAt { get; set; }
    }

    /// <summary>
    /// When ParseProfile builds this object, every array and the Level, Stage and Reputation
    /// objects are non-null. Nickname and MemberSince stay null only for an empty body, a body that
    /// is not an object, or JSON that fails to parse.
    /// </summary>
    public sealed class CommunityProfile
    {
        public string Nickname { get; set; }
        public bool HasAvatar { get; set; }
        public int UserId { get; set; }
        public int Points { get; set; }
        public CommunityLevelInfo Level { get; set; }
        public CommunityStageInfo Stage { get; set; }
        public CommunityReputationInfo Reputation { get; set; }
        public CommunityBadgeItem[] Badges { get; set; }
        public string[] Specializations { get; set; }
        public int AcceptedTranslations { get; set; }
        public int VerifiedReports { get; set; }
        public int ReleaseCount { get; set; }
        public CommunityGuardianShowcase[] Guardianships { get; set; }
        public string[] ExpertGames { get; set; }
        public int? PercentileMonth { get; set; }
        public string[] IdentityLines { get; set; }
        public string MemberSince { get; set; }
    }

    /// <summary>
    /// Status is the HTTP status reported by LauncherHttpClient, or 401 or 404 set locally when no
    /// request is sent.
    /// </summary>
    public sealed class CommunityProfileResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public CommunityProfile Profile { get; set; }
    }

    public static class CommunityClient
    {
        /// <summary>
        /// Without a token, no request is made and the result imitates an unauthorized reply with
        /// Status 401.
        /// </summary>
        public static CommunityProfileResult GetMe(string hubBase, string token)
        {
            var result = new CommunityProfileResult { Status = 0 };
            if (string.IsNullOrEmpty(token))
            {
                result.Error = "Accedi per continuare.";
                result.Status = 401;
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityMe);
            var r = LauncherHttpClient.SendJson("GET", url, null, token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            // Status is copied before the Ok check so it is available on failure as well as on
            // success.
            result.Status = r.Status;
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Profilo community non raggiungibile." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Profile = ParseProfile(r.BodyText);
            return result;
        }

        /// <summary>
        /// A blank or whitespace-only nickname returns a local 404 without a request. Otherwise
        /// ApiPaths.CommunityUser puts the trimmed nickname in the path, and the request is sent
        /// with no token.
        /// </summary>
        public static CommunityProfileResult GetByNickname(string hubBase, string nickname)
        {
            var result = new CommunityProfileResult();
            if (string.IsNullOrWhiteSpace(nickname))
            {
                result.Error = "Profilo non trovato.";
                result.Status = 404;
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityUser(nickname.Trim()));
            var r = LauncherHttpClient.SendJson("GET", url, null, null, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            result.Status = r.Status;
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Profilo non trovato." : r.Error;
                return result;
            }

            result.Ok = true;
            result.Profile = ParseProfile(r.BodyText);
            return result;
        }

        /// <summary>
        /// The initializer's values are what the caller sees for an empty body, a body that is not
        /// an object, malformed JSON or any section the reply omits.
        /// </summary>
        public static CommunityProfile ParseProfile(string json)
        {
            var p = new CommunityProfile
            {
                Badges = new CommunityBadgeItem[0],
                Specializations = new string[0],
                Guardianships = new CommunityGuardianShowcase[0],
                ExpertGames = new string[0],
                IdentityLines = new string[0],
                Level = new CommunityLevelInfo(),
                Stage = new CommunityStageInfo { Code = "nuovo", Name = "Nuovo arrivato" },
                Reputation = new CommunityReputationInfo { Status = "building", Label = "Reputazione: in costruzione" }
            };
            if (string.IsNullOrEmpty(json))
            {
                return p;
            }

            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return p;
                }

                object prof;
                // The profile may arrive wrapped in a profile object or as the top-level object
                // itself. A profile key whose value is not an object falls back to the top level.
                var d = root;
                if (root.TryGetValue("profile", out prof) && prof is Dictionary<string, object>)
                {
                    d = (Dictionary<string, object>)prof;
                }

                p.Nickname = Str(d, "nickname");
                p.HasAvatar = ToBool(d, "hasAvatar");
                p.UserId = ToInt(d, "userId");
                p.Points = ToInt(d, "points");
                p.MemberSince = Str(d, "memberSince");

                object lvl;
                // A level object replaces the default entirely, so any of its fields that are
                // missing become 0, an empty string or null.
                if (d.TryGetValue("level", out lvl) && lvl is Dictionary<string, object>)
                {
                    var L = (Dictionary<string, object>)lvl;
                    p.Level = new CommunityLevelInfo
                    {
                        Level = ToInt(L, "level"),
                        Name = Str(L, "name"),
                        Points = ToInt(L, "points"),
                        NextLevel = ToNullableInt(L, "nextLevel"),
                        NextPoints = ToNullableInt(L, "nextPoints")
                    };
                }

                object stg;
                // The default stage code and name are replaced only when a stage object exists. A
                // stage object without a code then gives an empty Code, not the default.
                if (d.TryGetValue("stage", out stg) && stg is Dictionary<string, object>)
                {
                    var S = (Dictionary<string, object>)stg;
                    var stage = new CommunityStageInfo
                    {
                        Code = Str(S, "code"),
                        Name = Str(S, "name"),
                        NextUnlock = Str(S, "nextUnlock")
                    };
                    object prog;
                    if (S.TryGetValue("progressToNext", out prog) && prog is Dictionary<string, object>)
                    {
                        var g = (Dictionary<string, object>)prog;
                        stage.ProgressCurrent = ToNullableInt(g, "current");
                        stage.ProgressTarget = ToNullableInt(g, "target");
                        stage.ProgressLabel = Str(g, "label");
                    }

                    p.Stage = stage;
                }

                object rep;
                // As with the stage, a reputation object without a status gives an empty Status
                // rather than the default building value.
                if (d.TryGetValue("reputation", out rep) && rep is Dictionary<string, object>)
                {
                    var R = (Dictionary<string, object>)rep;
                    p.Reputation = new CommunityReputationInfo
                    {
                        Status = Str(R, "status"),
                        SampleSize = ToInt(R, "sampleSize"),
                        Label = Str(R, "label"),
                        Score = ToNullableDouble(R, "score")
                    };
                }

                object stats;
                if (d.TryGetValue("stats", out stats) && stats is Dictionary<string, object>)
                {
                    var st = (Dictionary<string, object>)stats;
                    p.AcceptedTranslations = ToInt(st, "acceptedTranslations");
                    p.VerifiedReports = ToInt(st, "verifiedReports");
                    p.ReleaseCount = ToInt(st, "releaseCount");
                }

                // Read from the profile level itself, not from stats, and left null when absent.
                p.PercentileMonth = ToNullableInt(d, "percentileMonth");

                object badges;
                // Any IEnumerable is accepted here. A string value would enumerate as characters,
                // none of them a dictionary, so it still yields an empty array.
                if (d.TryGetValue("badges", out badges) && badges is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityBadgeItem>();
                    foreach (var item in (System.Collections.IEnumerable)badges)
                    {
                        var dict = item as Dictionary<string, object>;
                        if (dict != null)
                        {
                            list.Add(new CommunityBadgeItem
                            {
                                Code = Str(dict, "code"),
                                Category = Str(dict, "category"),
                                Title = Str(dict, "title"),
                                Description = Str(dict, "description"),
                                EarnedAt = Str(dict, "earnedAt")
                            });
                        }
                    }

                    p.Badges = list.ToArray();
                }

                object specs;
                // The string check is needed for plain text lists: without it, a string value
                // would be split into one entry per character.
                if (d.TryGetValue("specializations", out specs) && specs is System.Collections.IEnumerable && !(specs is string))
                {
                    var list = new List<string>();
                    foreach (var item in (System.Collections.IEnumerable)specs)
                    {
                        // Null entries are dropped. Other values, such as numbers, are kept as
                        // their text.
                        if (item != null)
                        {
                            list.Add(Convert.ToString(item));
                        }
                    }

                    p.Specializations = list.ToArray();
                }

                object gships;
                // Same handling as the badges. Entries that are not objects are skipped.
                if (d.TryGetValue("guardianships", out gships) && gships is System.Collections.IEnumerable)
                {
                    var list = new List<CommunityGuardianShowcase>();
                    foreach (var item in (System.Collections.IEnumerable)gships)
                    {
                        var dict = item as Dictionary<string, object>;
                        if (dict != null)
                        {
                            list.Add(new CommunityGuardianShowcase
                            {
                                GameId = Str(dict, "gameId"),
                                Title = Str(dict, "title"),
                                AcceptedOnGame = ToInt(dict, "acceptedOnGame"),
                                ReputationLabel = Str(dict, "reputationLabel")
                            });
                        }
                    }

                    p.Guardianships = list.ToArray();
                }

                object expertG;
                if (d.TryGetValue("expertGames", out expertG) && expertG is System.Collections.IEnumerable &&
                    !(expertG is string))
                {
                    var list = new List<string>();
                    foreach (var item in (System.Collections.IEnumerable)expertG)
                    {
                        if (item != null)
                        {
                            list.Add(Convert.ToString(item));
                        }
                    }

                    p.ExpertGames = list.ToArray();
                }

                object idLines;
                if (d.TryGetValue("identityLines", out idLines) && idLines is System.Collections.IEnumerable &&
                    !(idLines is string))
                {
                    var list = new List<string>();
                    foreach (var item in (System.Collections.IEnumerable)idLines)
                    {
                        if (item != null)
                        {
                            list.Add(Convert.ToString(item));
                        }
                    }

                    p.IdentityLines = list.ToArray();
                }
            }
            catch
            {
                // Keep defaults.
            }

            // Fields assigned before an exception keep their parsed values. Everything the parse
            // did not reach keeps its default.
            return p;
        }

        /// <summary>
        /// Also tolerates a null dictionary. A missing key and a JSON null both give an empty
        /// string.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return "";
            }

            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Unlike the BetaClient version, this uses Convert.ToInt32. A decimal 2.5 therefore rounds
        /// to 2 and 3.5 to 4 (round half to even), and a numeric string such as "7" gives 7. A
        /// value that cannot be converted or that overflows gives 0.
        /// </summary>
        static int ToInt(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return 0;
            }

            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(v);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same conversion as ToInt, but a missing, null or unconvertible value is reported as null
        /// instead of 0.
        /// </summary>
        static int? ToNullableInt(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return null;
            }

            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(v);
            }
            catch
            {
                return null;
            }
        }

        static double? ToNullableDouble(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return null;
            }

            object v;
            if (!d.TryGetValue(key, out v) || v == null)
            {
                return null;
            }

            try
            {
                return Convert.ToDouble(v);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A JSON bool is used directly. Any other value is true only for the exact text True, true
        /// or 1, so TRUE or yes gives false.
        /// </summary>
        static bool ToBool(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return false;
            }

            object v;
            if (!d.TryGetValue(key, out v) || v == null)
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
