// Part of the small working replacement of the hub for tests and local runs: beta test sessions,
// who joined them and the outcomes they sent (credited once per user).
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubBeta
    {
        public int Id { get; set; }
        public string GameId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Version { get; set; } = "";
        public string Instructions { get; set; } = "";
        public string Status { get; set; } = "DRAFT";
        public HashSet<int> Participants { get; set; } = new HashSet<int>();
        public Dictionary<int, HubBetaResult> Results { get; set; } = new Dictionary<int, HubBetaResult>();
    }

    public sealed class HubBetaResult
    {
        public string Outcome { get; set; } = "";
        public string Notes { get; set; } = "";
        public DateTime Completed { get; set; } = DateTime.UtcNow;
    }

    public sealed partial class HubServer
    {
        private const int BetaCreditPoints = 15;
        private static readonly string[] BetaStatuses = { "DRAFT", "OPEN", "CLOSED" };
        private static readonly string[] BetaOutcomes = { "WORKS", "WORKS_WITH_ISSUES", "BROKEN" };

        private readonly List<HubBeta> _betas = new List<HubBeta>();
        private int _nextBetaId = 1;

        /// <summary>Drafts are left out of the public list.</summary>
        private HubResponse ListBetas(HubRequest r, bool admin)
        {
            HubUser me = admin ? RequireAdmin(r) : OptionalUser(r);
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubBeta b in _betas)
                    if (admin || b.Status != "DRAFT") list.Add(BetaJson(b, me));
                return HubResponse.Json(200, Obj("betas", list));
            }
        }

        private HubResponse JoinBeta(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                HubBeta b = FindBeta(id);
                if (b.Status != "OPEN") throw new HubError(409, "Questa beta non accetta iscrizioni.");
                b.Participants.Add(me.Id);
                return HubResponse.Json(200, Obj("beta", BetaJson(b, me)));
            }
        }

        private HubResponse BetaResult(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            string outcome = OneOf(r.JsonString("outcome"), BetaOutcomes);
            if (outcome == null) throw new HubError(400, "Esito non valido.");
            lock (_sync)
            {
                HubBeta b = FindBeta(id);
                if (!b.Participants.Contains(me.Id)) throw new HubError(403, "Iscriviti alla beta prima di inviare l'esito.");
                if (b.Results.ContainsKey(me.Id))
                    return HubResponse.Json(200, Obj("credited", false, "points", 0, "alreadySubmitted", true, "beta", BetaJson(b, me)));
                if (b.Status != "OPEN") throw new HubError(409, "Questa beta è chiusa.");
                b.Results[me.Id] = new HubBetaResult { Outcome = outcome, Notes = r.JsonString("notes").Trim() };
                RecordActivity(me.Id, "BETA_RESULT", b.GameId, "Esito beta: " + b.Title, BetaCreditPoints);
                return HubResponse.Json(200, Obj("credited", true, "points", BetaCreditPoints, "alreadySubmitted", false,
                    "beta", BetaJson(b, me)));
            }
        }

        private HubResponse CreateBeta(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            string gameId = r.JsonString("gameId").Trim();
            string title = r.JsonString("title").Trim();
            if (gameId.Length == 0 || title.Length == 0) throw new HubError(400, "Indica il gioco e il titolo della beta.");
            string status = r.JsonString("status").Trim().Length == 0 ? "DRAFT" : OneOf(r.JsonString("status"), BetaStatuses);
            if (status == null) throw new HubError(400, "Stato della beta non valido.");
            lock (_sync)
            {
                HubBeta b = new HubBeta
                {
                    Id = _nextBetaId++,
                    GameId = gameId,
                    Title = title,
                    Version = r.JsonString("version").Trim(),
                    Instructions = r.JsonString("instructions").Trim(),
                    Status = status
                };
                _betas.Add(b);
                return HubResponse.Json(201, Obj("beta", BetaJson(b, me)));
            }
        }

        private HubResponse PatchBeta(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            int id = IdParam(r, "id");
            string status = OneOf(r.JsonString("status"), BetaStatuses);
            if (status == null) throw new HubError(400, "Stato della beta non valido.");
            lock (_sync)
            {
                HubBeta b = FindBeta(id);
                b.Status = status;
                return HubResponse.Json(200, Obj("beta", BetaJson(b, me)));
            }
        }

        private HubResponse BetaResults(HubRequest r)
        {
            RequireAdmin(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (KeyValuePair<int, HubBetaResult> kv in FindBeta(id).Results)
                    list.Add(Obj("userId", kv.Key, "nickname", NicknameOf(kv.Key), "outcome", kv.Value.Outcome,
                        "notes", kv.Value.Notes, "credited", true, "completedAt", Iso(kv.Value.Completed)));
                return HubResponse.Json(200, Obj("results", list));
            }
        }

        /// <summary>Under _sync; 404 when missing.</summary>
        private HubBeta FindBeta(int id)
        {
            HubBeta b = _betas.Find(x => x.Id == id);
            if (b == null) throw new HubError(404, "Beta non trovata.");
            return b;
        }

        /// <summary>Under _sync: the session with the caller's own flags (none for a guest).</summary>
        private static Dictionary<string, object> BetaJson(HubBeta b, HubUser me)
        {
            bool joined = me != null && b.Participants.Contains(me.Id);
            HubBetaResult result = null;
            if (me != null) b.Results.TryGetValue(me.Id, out result);
            string reason = b.Status != "OPEN" ? "Iscrizioni chiuse." : me == null ? "Accedi per iscriverti." : "";
            return Obj("id", b.Id, "gameId", b.GameId, "title", b.Title, "version", b.Version, "instructions", b.Instructions,
                "status", b.Status, "participantCount", b.Participants.Count, "creditPoints", BetaCreditPoints,
                "joined", joined, "canJoin", !joined && reason.Length == 0, "eligibilityReason", joined ? "" : reason,
                "hasResult", result != null, "resultOutcome", result == null ? "" : result.Outcome, "credited", result != null);
        }
    }
}
