// Part of the small working replacement of the hub for tests and local runs: community events,
// whose progress counts the translations accepted in the Lab since the event was created.
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubEvent
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string GameId { get; set; } = "";
        public string GoalMetric { get; set; } = "";
        public int GoalValue { get; set; }
        public string Status { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.UtcNow;
    }

    public sealed partial class HubServer
    {
        private static readonly string[] EventStatuses = { "ACTIVE", "SCHEDULED", "COMPLETED", "CANCELLED" };

        private readonly List<HubEvent> _events = new List<HubEvent>();
        private int _nextEventId = 1;

        /// <summary>Cancelled events are left out of the public list.</summary>
        private HubResponse ListEvents(HubRequest r, bool admin)
        {
            HubUser me = admin ? RequireAdmin(r) : OptionalUser(r);
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubEvent e in _events)
                    if (admin || e.Status != "CANCELLED") list.Add(EventJson(e, me));
                return HubResponse.Json(200, Obj("events", list));
            }
        }

        private HubResponse CreateEvent(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            string title = r.JsonString("title").Trim();
            if (title.Length < 3) throw new HubError(400, "Il titolo deve avere almeno 3 caratteri.");
            int goal = JsonInt(r, "goalValue", 0);
            if (goal <= 0) throw new HubError(400, "L'obiettivo deve essere un numero maggiore di zero.");
            string gameId = r.JsonString("gameId").Trim();
            if (gameId.Length == 0) throw new HubError(400, "Indica il gioco dell'evento.");
            string status = r.JsonString("status").Trim().Length == 0 ? "ACTIVE" : OneOf(r.JsonString("status"), EventStatuses);
            if (status == null) throw new HubError(400, "Stato dell'evento non valido.");
            string metric = r.JsonString("goalMetric").Trim();
            lock (_sync)
            {
                HubEvent e = new HubEvent
                {
                    Id = _nextEventId++,
                    Title = title,
                    Description = r.JsonString("description").Trim(),
                    GameId = gameId,
                    GoalMetric = metric.Length == 0 ? "acceptedTranslations" : metric,
                    GoalValue = goal,
                    Status = status
                };
                _events.Add(e);
                return HubResponse.Json(201, Obj("event", EventJson(e, me)));
            }
        }

        private HubResponse PatchEvent(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            int id = IdParam(r, "id");
            string status = OneOf(r.JsonString("status"), EventStatuses);
            if (status == null) throw new HubError(400, "Stato dell'evento non valido.");
            lock (_sync)
            {
                HubEvent e = _events.Find(x => x.Id == id);
                if (e == null) throw new HubError(404, "Evento non trovato.");
                e.Status = status;
                return HubResponse.Json(200, Obj("event", EventJson(e, me)));
            }
        }

        /// <summary>Under _sync. Only the acceptedTranslations metric is counted; others stay at 0.</summary>
        private Dictionary<string, object> EventJson(HubEvent e, HubUser me)
        {
            int current = 0, mine = 0;
            HashSet<int> contributors = new HashSet<int>();
            // The translations accepted by everyone: the one metric counted as a community goal.
            bool communityGoal = e.GoalMetric == "acceptedTranslations";
            if (communityGoal)
                foreach (HubActivity a in _activity)
                    if (a.Kind == "TRANSLATION_ACCEPTED" && SameGame(a.GameId, e.GameId) && a.At >= e.Created)
                    {
                        current++;
                        contributors.Add(a.UserId);
                        if (me != null && a.UserId == me.Id) mine++;
                    }
            return Obj("id", e.Id, "title", e.Title, "description", e.Description, "gameId", e.GameId,
                "goalMetric", e.GoalMetric, "goalValue", e.GoalValue, "currentValue", current, "status", e.Status,
                "myContributions", mine, "contributorCount", contributors.Count,
                "percent", Math.Min(100, current * 100 / e.GoalValue),
                "isCommunityGoal", communityGoal);
        }
    }
}
