// Part of the small working replacement of the hub for tests and local runs: the community
// glossary of each game, made of the proposed terms an admin approved.
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubGlossaryTerm
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string GameId { get; set; } = "";
        public string SourceTerm { get; set; } = "";
        public string ItalianTerm { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>PROPOSED, APPROVED (then part of the game's glossary) or REJECTED.</summary>
        public string Status { get; set; } = "PROPOSED";
    }

    public sealed partial class HubServer
    {
        private readonly List<HubGlossaryTerm> _glossaryTerms = new List<HubGlossaryTerm>();
        private int _nextGlossaryId = 1;

        private HubResponse GameGlossary(HubRequest r)
        {
            string gameId = r.Param("gameId").Trim();
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubGlossaryTerm t in _glossaryTerms)
                    if (t.Status == "APPROVED" && SameGame(t.GameId, gameId))
                        list.Add(Obj("id", t.Id, "sourceTerm", t.SourceTerm, "italianTerm", t.ItalianTerm, "notes", t.Notes));
                return HubResponse.Json(200, Obj("entries", list));
            }
        }

        private HubResponse ProposeGlossaryTerm(HubRequest r)
        {
            HubUser me = RequireUser(r);
            string source = r.JsonString("sourceTerm").Trim();
            string italian = r.JsonString("italianTerm").Trim();
            if (source.Length == 0 || italian.Length == 0) throw new HubError(400, "Scrivi il termine originale e la sua traduzione.");
            lock (_sync)
            {
                HubGlossaryTerm t = new HubGlossaryTerm
                {
                    Id = _nextGlossaryId++,
                    UserId = me.Id,
                    GameId = r.Param("gameId").Trim(),
                    SourceTerm = source,
                    ItalianTerm = italian,
                    Notes = r.JsonString("notes").Trim()
                };
                _glossaryTerms.Add(t);
                return HubResponse.Json(201, Obj("id", t.Id));
            }
        }

        /// <summary>All proposals, or those with the given status (any case).</summary>
        private HubResponse AdminGlossaryProposals(HubRequest r)
        {
            RequireAdmin(r);
            string status = r.Query("status").Trim();
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubGlossaryTerm t in _glossaryTerms)
                    if (status.Length == 0 || string.Equals(t.Status, status, StringComparison.OrdinalIgnoreCase))
                        list.Add(Obj("id", t.Id, "gameId", t.GameId, "sourceTerm", t.SourceTerm, "italianTerm", t.ItalianTerm,
                            "notes", t.Notes, "status", t.Status, "nickname", NicknameOf(t.UserId)));
                return HubResponse.Json(200, Obj("proposals", list));
            }
        }

        private HubResponse ReviewGlossaryTerm(HubRequest r, bool approve)
        {
            RequireAdmin(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                HubGlossaryTerm t = _glossaryTerms.Find(x => x.Id == id);
                if (t == null) throw new HubError(404, "Proposta non trovata.");
                if (t.Status != "PROPOSED") throw new HubError(409, "Questa proposta è già stata revisionata.");
                t.Status = approve ? "APPROVED" : "REJECTED";
                return HubResponse.Json(200, Obj("id", t.Id, "status", t.Status));
            }
        }
    }
}
