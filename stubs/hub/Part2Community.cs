// Part of the small working replacement of the hub for tests and local runs: community profiles,
// the dashboard with the weekly missions, the public activity feed and the followed games.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarsaZo.Hub
{
    /// <summary>A weekly mission: done when the user logged Target activities of ActivityKind this week.</summary>
    public sealed class HubMission
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string ActivityKind { get; set; } = "";
        public int Target { get; set; }
        public int Reward { get; set; }
        /// <summary>The dashboard's call to action while the mission is unfinished; none when CtaCode is "".</summary>
        public string CtaCode { get; set; } = "";
        public string CtaLabel { get; set; } = "";
        public string CtaHref { get; set; } = "";
        public string TimeHint { get; set; } = "";
    }

    public sealed partial class HubServer
    {
        private const int PointsPerLevel = 100;

        private static readonly HubMission[] Missions =
        {
            new HubMission { Id = 1, Code = "weekly-vote", Kind = "VOTING", Title = "Vota 3 proposte",
                Description = "Vota le proposte degli altri nel Laboratorio.", ActivityKind = "LAB_VOTE", Target = 3, Reward = 10,
                CtaCode = "vote", CtaLabel = "VOTA LE PROPOSTE", CtaHref = "lab", TimeHint = "5 min" },
            new HubMission { Id = 2, Code = "weekly-translation", Kind = "TRANSLATION", Title = "Fai accettare una traduzione",
                Description = "Proponi una correzione nel Laboratorio: conta quando viene accettata.",
                ActivityKind = "TRANSLATION_ACCEPTED", Target = 1, Reward = 20,
                CtaCode = "translate", CtaLabel = "PROPONI UNA TRADUZIONE", CtaHref = "lab", TimeHint = "10 min" },
            new HubMission { Id = 3, Code = "weekly-report", Kind = "REPORTING", Title = "Invia una segnalazione",
                Description = "Segnala un errore nei testi di un gioco.", ActivityKind = "REPORT_SENT", Target = 1, Reward = 10 },
            new HubMission { Id = 4, Code = "weekly-beta", Kind = "TESTING", Title = "Prova una beta",
                Description = "Iscriviti a una beta aperta e invia l'esito.", ActivityKind = "BETA_RESULT", Target = 1, Reward = 15,
                CtaCode = "beta", CtaLabel = "PROVA UNA BETA", CtaHref = "community", TimeHint = "15 min" }
        };

        /// <summary>Claimed missions as "userId|weekKey|missionId".</summary>
        private readonly HashSet<string> _missionClaims = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Followed game ids by user.</summary>
        private readonly Dictionary<int, HashSet<string>> _follows = new Dictionary<int, HashSet<string>>();

        private HubResponse CommunityMe(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync) return HubResponse.Json(200, Obj("profile", ProfileJson(me)));
        }

        private HubResponse CommunityUser(HubRequest r)
        {
            string nickname = r.Param("nickname").Trim();
            lock (_sync)
            {
                foreach (HubUser u in _users.Values)
                    if (string.Equals(u.Nickname, nickname, StringComparison.OrdinalIgnoreCase))
                        return HubResponse.Json(200, Obj("profile", ProfileJson(u)));
            }
            throw new HubError(404, "Profilo non trovato.");
        }

        private HubResponse CommunityDashboard(HubRequest r)
        {
            HubUser me = RequireUser(r);
            DateTime now = DateTime.UtcNow;
            string week = WeekKey(now);
            lock (_sync)
            {
                List<object> missions = new List<object>();
                List<object> bullets = new List<object>();
                List<object> ctas = new List<object>();
                bool claimable = false;
                foreach (HubMission m in Missions)
                {
                    int progress = Math.Min(m.Target, CountThisWeek(me.Id, m.ActivityKind, now));
                    bool claimed = _missionClaims.Contains(me.Id + "|" + week + "|" + m.Id);
                    bool done = !claimed && progress >= m.Target;
                    claimable |= done;
                    if (!claimed && !done)
                    {
                        bullets.Add(m.Title + ": " + progress + " / " + m.Target);
                        if (m.CtaCode.Length > 0)
                            ctas.Add(Obj("code", m.CtaCode, "label", m.CtaLabel, "href", m.CtaHref, "timeHint", m.TimeHint));
                    }
                    missions.Add(Obj("id", m.Id, "code", m.Code, "kind", m.Kind, "title", m.Title, "description", m.Description,
                        "targetCount", m.Target, "progress", progress, "rewardPoints", m.Reward,
                        "status", claimed ? "CLAIMED" : done ? "COMPLETED" : "IN_PROGRESS", "canClaim", done));
                }
                int weekPoints = 0, weekMissions = 0;
                foreach (HubActivity a in _activity)
                    if (a.UserId == me.Id && a.Kind == "MISSION_COMPLETED" && a.At >= WeekStart(now))
                    {
                        weekPoints += a.Points;
                        weekMissions++;
                    }
                Dictionary<string, object> claimCta = Obj("code", "claim", "label", "RISCATTA", "href", "community", "timeHint", "1 min");
                // A quest to claim comes first, as the primary action.
                if (claimable) ctas.Insert(0, claimCta);
                HashSet<string> follows;
                _follows.TryGetValue(me.Id, out follows);
                return HubResponse.Json(200, Obj(
                    "weekKey", week,
                    "profile", ProfileJson(me),
                    "missions", missions,
                    "activity", ActivityFeed(20),
                    "follows", follows == null ? new List<string>() : new List<string>(follows),
                    "callsToAction", ctas,
                    "homeNeeds", Obj(
                        "greeting", "Ciao " + me.Nickname + "!",
                        "headline", claimable ? "Hai una quest da riscattare." : "Il Laboratorio ha bisogno di te questa settimana.",
                        "bullets", bullets,
                        "primaryCta", claimable
                            ? claimCta
                            : Obj("code", "vote", "label", "CONTRIBUISCI ORA", "href", "lab", "timeHint", "5 min")),
                    "weekStats", Obj("pointsClaimed", weekPoints, "missionsClaimed", weekMissions)));
            }
        }

        private HubResponse CommunityActivity(HubRequest r)
        {
            int limit;
            if (!int.TryParse(r.Query("limit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit)) limit = 20;
            limit = Math.Max(1, Math.Min(50, limit));
            lock (_sync) return HubResponse.Json(200, Obj("activity", ActivityFeed(limit)));
        }

        /// <summary>A completed mission is claimed once a week; claiming it again is not an error.</summary>
        private HubResponse ClaimMission(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            HubMission m = Array.Find(Missions, x => x.Id == id);
            if (m == null) throw new HubError(404, "Missione non trovata.");
            DateTime now = DateTime.UtcNow;
            lock (_sync)
            {
                string key = me.Id + "|" + WeekKey(now) + "|" + m.Id;
                if (_missionClaims.Contains(key)) return HubResponse.Json(200, Obj("points", 0, "alreadyClaimed", true));
                if (CountThisWeek(me.Id, m.ActivityKind, now) < m.Target)
                    throw new HubError(409, "Quest non ancora completata.");
                _missionClaims.Add(key);
                RecordActivity(me.Id, "MISSION_COMPLETED", "", "Quest completata: " + m.Title, m.Reward);
            }
            return HubResponse.Json(200, Obj("points", m.Reward, "alreadyClaimed", false));
        }

        private HubResponse SetFollow(HubRequest r, bool follow)
        {
            HubUser me = RequireUser(r);
            string gameId = r.Param("gameId").Trim();
            lock (_sync)
            {
                HashSet<string> set;
                if (!_follows.TryGetValue(me.Id, out set))
                    _follows[me.Id] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (follow) set.Add(gameId);
                else set.Remove(gameId);
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        /// <summary>Under _sync: the community profile of a user, built from what they did.</summary>
        private Dictionary<string, object> ProfileJson(HubUser u)
        {
            int points = PointsOf(u.Id);
            int level = 1 + points / PointsPerLevel;
            int accepted = 0, verified = 0;
            foreach (HubActivity a in _activity)
                if (a.UserId == u.Id && a.Kind == "TRANSLATION_ACCEPTED") accepted++;
            foreach (HubReport rep in _reports)
                if (rep.UserId == u.Id && rep.Status == "done") verified++;
            List<object> guardianships = new List<object>();
            foreach (HubGuardian g in _guardians)
                if (g.UserId == u.Id)
                    guardianships.Add(Obj("gameId", g.GameId, "title", "COMMUNITY GUARDIAN — " + g.GameId.ToUpperInvariant(),
                        "acceptedOnGame", AcceptedOnGame(u.Id, g.GameId)));
            return Obj("nickname", u.Nickname, "hasAvatar", u.Avatar != null, "userId", u.Id, "points", points,
                "memberSince", Iso(u.Created).Substring(0, 10),
                "level", Obj("level", level, "points", points, "nextLevel", level + 1, "nextPoints", level * PointsPerLevel),
                "stats", Obj("acceptedTranslations", accepted, "verifiedReports", verified),
                "guardianships", guardianships);
        }

        /// <summary>Under _sync: the newest activity first.</summary>
        private List<object> ActivityFeed(int limit)
        {
            List<object> list = new List<object>();
            for (int i = _activity.Count - 1; i >= 0 && list.Count < limit; i--)
            {
                HubActivity a = _activity[i];
                list.Add(Obj("id", a.Id, "kind", a.Kind, "actorNickname", NicknameOf(a.UserId), "gameId", a.GameId,
                    "message", a.Text, "createdAt", Iso(a.At)));
            }
            return list;
        }

        /// <summary>Under _sync: the user's activities of one kind since Monday (UTC).</summary>
        private int CountThisWeek(int userId, string kind, DateTime now)
        {
            int n = 0;
            foreach (HubActivity a in _activity)
                if (a.UserId == userId && a.Kind == kind && a.At >= WeekStart(now)) n++;
            return n;
        }

        private static DateTime WeekStart(DateTime utc)
        {
            return utc.Date.AddDays(-(((int)utc.DayOfWeek + 6) % 7));
        }

        /// <summary>The ISO-8601 week, e.g. "2025-W05": the week belongs to the year of its Thursday.</summary>
        private static string WeekKey(DateTime utc)
        {
            DateTime thursday = WeekStart(utc).AddDays(3);
            return thursday.Year.ToString(CultureInfo.InvariantCulture) + "-W"
                + ((thursday.DayOfYear - 1) / 7 + 1).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
