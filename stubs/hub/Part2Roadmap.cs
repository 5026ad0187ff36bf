// Part of the small working replacement of the hub for tests and local runs: the public roadmap,
// built from the translation requests with the stage an admin gave each one.
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubRoadmapEntry
    {
        public string Stage { get; set; } = "REQUESTED";
        public string StatusReason { get; set; } = "";
        public string LinkedGameId { get; set; } = "";
    }

    public sealed partial class HubServer
    {
        private static readonly string[][] RoadmapStages =
        {
            new[] { "REQUESTED", "Richiesta" },
            new[] { "UNDER_REVIEW", "In valutazione" },
            new[] { "TECHNICAL_ANALYSIS", "Analisi tecnica" },
            new[] { "APPROVED", "Approvata" },
            new[] { "TRANSLATION_STARTED", "Traduzione avviata" },
            new[] { "IN_PROGRESS", "In lavorazione" },
            new[] { "TESTING", "In test" },
            new[] { "PAUSED", "In pausa" },
            new[] { "RELEASED", "Pubblicata" },
            new[] { "REJECTED", "Respinta" }
        };

        /// <summary>Roadmap state by request id; a request without one is at REQUESTED.</summary>
        private readonly Dictionary<int, HubRoadmapEntry> _roadmapEntries = new Dictionary<int, HubRoadmapEntry>();

        /// <summary>Every request, most voted first.</summary>
        private HubResponse Roadmap(HubRequest r)
        {
            lock (_sync)
            {
                List<object> stages = new List<object>();
                foreach (string[] s in RoadmapStages) stages.Add(Obj("code", s[0], "label", s[1]));
                List<HubTranslationRequest> sorted = new List<HubTranslationRequest>(_requests);
                sorted.Sort((a, b) => a.Voters.Count != b.Voters.Count ? b.Voters.Count.CompareTo(a.Voters.Count) : a.Id.CompareTo(b.Id));
                List<object> items = new List<object>();
                foreach (HubTranslationRequest q in sorted) items.Add(RoadmapItemJson(q));
                return HubResponse.Json(200, Obj("stages", stages, "items", items));
            }
        }

        private HubResponse PatchRoadmap(HubRequest r)
        {
            RequireAdmin(r);
            int id = IdParam(r, "requestId");
            string stage = null;
            foreach (string[] s in RoadmapStages)
                if (string.Equals(s[0], r.JsonString("stage").Trim(), StringComparison.OrdinalIgnoreCase)) stage = s[0];
            if (stage == null) throw new HubError(400, "Fase della roadmap non valida.");
            lock (_sync)
            {
                HubTranslationRequest q = _requests.Find(x => x.Id == id);
                if (q == null) throw new HubError(404, "Richiesta non trovata.");
                _roadmapEntries[id] = new HubRoadmapEntry
                {
                    Stage = stage,
                    StatusReason = r.JsonString("statusReason").Trim(),
                    LinkedGameId = r.JsonString("linkedGameId").Trim()
                };
                return HubResponse.Json(200, Obj("item", RoadmapItemJson(q)));
            }
        }

        /// <summary>Under _sync.</summary>
        private Dictionary<string, object> RoadmapItemJson(HubTranslationRequest q)
        {
            HubRoadmapEntry e;
            if (!_roadmapEntries.TryGetValue(q.Id, out e)) e = new HubRoadmapEntry();
            string label = "";
            foreach (string[] s in RoadmapStages)
                if (s[0] == e.Stage) label = s[1];
            return Obj("id", q.Id, "kind", "request", "title", q.Title, "platform", q.Platform, "stage", e.Stage,
                "stageLabel", label, "statusReason", e.StatusReason, "votes", q.Voters.Count, "linkedGameId", e.LinkedGameId);
        }
    }
}
