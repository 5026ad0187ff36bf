// Part of the small working replacement of the hub for tests and local runs: translation requests
// (richieste) with their votes, and the leaderboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using GarsaZo.Core.Http;

namespace GarsaZo.Hub
{
    public sealed class HubTranslationRequest
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Nickname { get; set; } = "";
        public string Title { get; set; } = "";
        public string Platform { get; set; } = "PC";
        public string Notes { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public HashSet<int> Voters { get; set; } = new HashSet<int>();
    }

    public sealed partial class HubServer
    {
        private const int RequestPoints = 3;

        private readonly List<HubTranslationRequest> _requests = new List<HubTranslationRequest>();
        private int _nextRequestId = 1;

        /// <summary>Most voted first, then the newest; mine/voted are relative to the caller, if any.</summary>
        private HubResponse ListRequests(HubRequest r)
        {
            HubUser me = OptionalUser(r);
            lock (_sync)
            {
                List<HubTranslationRequest> sorted = new List<HubTranslationRequest>(_requests);
                sorted.Sort((a, b) => a.Voters.Count != b.Voters.Count
                    ? b.Voters.Count.CompareTo(a.Voters.Count)
                    : b.Id.CompareTo(a.Id));
                List<object> list = new List<object>();
                foreach (HubTranslationRequest q in sorted) list.Add(RequestJson(q, me));
                return HubResponse.Json(200, Obj("requests", list));
            }
        }

        /// <summary>A title equal to an existing one once normalised (case, accents, punctuation) is a duplicate.</summary>
        private HubResponse CreateRequest(HubRequest r)
        {
            HubUser me = RequireUser(r);
            string title = r.JsonString("title").Trim();
            if (!RequestsClient.IsTitleValid(title)) throw new HubError(400, "Il titolo deve avere tra 2 e 80 caratteri.");
            string key = RequestsClient.NormalizeTitle(title);
            HubTranslationRequest q;
            lock (_sync)
            {
                foreach (HubTranslationRequest old in _requests)
                    if (RequestsClient.NormalizeTitle(old.Title) == key)
                        return HubResponse.Json(409, Obj(
                            "error", "Questo gioco è già stato richiesto: votalo invece di richiederlo di nuovo.",
                            "existing", RequestJson(old, me)));
                string platform = r.JsonString("platform").Trim();
                q = new HubTranslationRequest
                {
                    Id = _nextRequestId++,
                    UserId = me.Id,
                    Nickname = me.Nickname,
                    Title = title,
                    Platform = platform.Length > 0 ? platform : RequestsClient.FixedPlatform,
                    Notes = r.JsonString("notes").Trim()
                };
                _requests.Add(q);
            }
            RecordActivity(me.Id, "REQUEST_CREATED", "", title, RequestPoints);
            return HubResponse.Json(201, Obj("id", q.Id));
        }

        /// <summary>Toggles the caller's vote; nobody votes their own request.</summary>
        private HubResponse ToggleRequestVote(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            bool voted;
            int votes;
            string title;
            lock (_sync)
            {
                HubTranslationRequest q = _requests.Find(x => x.Id == id);
                if (q == null) throw new HubError(404, "Richiesta non trovata.");
                if (q.UserId == me.Id) throw new HubError(403, "Non puoi votare la tua richiesta.");
                voted = q.Voters.Add(me.Id);
                if (!voted) q.Voters.Remove(me.Id);
                votes = q.Voters.Count;
                title = q.Title;
            }
            if (voted) RecordActivity(me.Id, "REQUEST_VOTE", "", title);
            return HubResponse.Json(200, Obj("voted", voted, "votes", votes));
        }

        /// <summary>Users with points, highest score first; limit 1..50 (default 20).</summary>
        private HubResponse Leaderboard(HubRequest r)
        {
            int limit;
            if (!int.TryParse(r.Query("limit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit)) limit = 20;
            limit = Math.Max(1, Math.Min(50, limit));
            lock (_sync)
            {
                List<KeyValuePair<HubUser, int>> rows = new List<KeyValuePair<HubUser, int>>();
                foreach (HubUser u in _users.Values)
                {
                    int points = PointsOf(u.Id);
                    if (points > 0) rows.Add(new KeyValuePair<HubUser, int>(u, points));
                }
                rows.Sort((a, b) => a.Value != b.Value ? b.Value.CompareTo(a.Value) : a.Key.Id.CompareTo(b.Key.Id));
                List<object> list = new List<object>();
                for (int i = 0; i < rows.Count && i < limit; i++)
                    list.Add(Obj("id", rows[i].Key.Id, "nickname", rows[i].Key.Nickname, "score", rows[i].Value,
                        "hasAvatar", rows[i].Key.Avatar != null));
                return HubResponse.Json(200, Obj("users", list));
            }
        }

        /// <summary>Under _sync: how many requests the user is voting for now.</summary>
        private int VotesGivenBy(int userId)
        {
            int n = 0;
            foreach (HubTranslationRequest q in _requests)
                if (q.Voters.Contains(userId)) n++;
            return n;
        }

        private static Dictionary<string, object> RequestJson(HubTranslationRequest q, HubUser me)
        {
            return Obj("id", q.Id, "title", q.Title, "platform", q.Platform, "notes", q.Notes,
                "nickname", q.Nickname, "createdAt", Iso(q.Created), "votes", q.Voters.Count,
                "voted", me != null && q.Voters.Contains(me.Id), "mine", me != null && q.UserId == me.Id);
        }
    }
}
