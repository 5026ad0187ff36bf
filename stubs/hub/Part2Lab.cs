// Part of the small working replacement of the hub for tests and local runs: the translation Lab
// (strings, proposals, votes, comments, highlights), the overlay of accepted corrections and the
// credits of a game's release.
using System;
using System.Collections.Generic;
using GarsaZo.Core.Http;

namespace GarsaZo.Hub
{
    public sealed class HubLabString
    {
        public int Id { get; set; }
        public string GameId { get; set; } = "";
        public string Source { get; set; } = "";
        public string Context { get; set; } = "";
        public string Key { get; set; } = "";
    }

    public sealed class HubLabProposal
    {
        public int Id { get; set; }
        public int StringId { get; set; }
        public int UserId { get; set; }
        public string TextIt { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>pending, accepted (the string's current Italian) or superseded (accepted, then replaced).</summary>
        public string Status { get; set; } = "pending";
        public bool Highlighted { get; set; }
        public HashSet<int> Voters { get; set; } = new HashSet<int>();
        public DateTime Accepted { get; set; }
    }

    public sealed class HubLabComment
    {
        public int Id { get; set; }
        public int ProposalId { get; set; }
        public int UserId { get; set; }
        public string Body { get; set; } = "";
    }

    public sealed partial class HubServer
    {
        private const int AcceptedTranslationPoints = 10;

        private readonly List<HubLabString> _labStringList = new List<HubLabString>();
        private readonly List<HubLabProposal> _labProposals = new List<HubLabProposal>();
        private readonly List<HubLabComment> _labCommentList = new List<HubLabComment>();
        private int _nextLabStringId = 1;
        private int _nextLabProposalId = 1;
        private int _nextLabCommentId = 1;

        private HubResponse LabStrings(HubRequest r)
        {
            string gameId = r.Query("gameId").Trim();
            if (gameId.Length == 0) throw new HubError(400, "Indica il gioco.");
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubLabString s in _labStringList)
                    if (SameGame(s.GameId, gameId))
                        list.Add(Obj("id", s.Id, "gameId", s.GameId, "source", s.Source, "context", s.Context, "key", s.Key,
                            "proposals", _labProposals.FindAll(p => p.StringId == s.Id).Count));
                return HubResponse.Json(200, Obj("strings", list));
            }
        }

        /// <summary>The proposals of a string (404 for an unknown one); voted and mine are relative to the caller, if any.</summary>
        private HubResponse LabString(HubRequest r)
        {
            HubUser me = OptionalUser(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                FindLabString(id);
                List<object> proposals = new List<object>();
                foreach (HubLabProposal p in _labProposals)
                    if (p.StringId == id)
                        proposals.Add(Obj("id", p.Id, "textIt", p.TextIt, "note", p.Note, "nickname", NicknameOf(p.UserId),
                            "status", p.Status, "votes", p.Voters.Count, "voted", me != null && p.Voters.Contains(me.Id),
                            "mine", me != null && p.UserId == me.Id, "highlighted", p.Highlighted));
                return HubResponse.Json(200, Obj("proposals", proposals));
            }
        }

        private HubResponse LabPropose(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            string text = r.JsonString("textIt").Trim();
            if (text.Length == 0) throw new HubError(400, "Scrivi la traduzione proposta.");
            HubLabProposal p;
            lock (_sync)
            {
                HubLabString s = FindLabString(id);
                p = new HubLabProposal { Id = _nextLabProposalId++, StringId = id, UserId = me.Id, TextIt = text, Note = r.JsonString("note").Trim() };
                _labProposals.Add(p);
                RecordActivity(me.Id, "TRANSLATION_PROPOSED", s.GameId, "Nuova proposta nel Laboratorio");
            }
            return HubResponse.Json(201, Obj("id", p.Id));
        }

        /// <summary>
        /// Toggles the caller's vote; nobody votes their own proposal. A pending proposal that
        /// reaches ApiPaths.LabVoteThreshold votes is accepted and replaces the string's accepted one.
        /// </summary>
        private HubResponse LabVote(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                HubLabProposal p = FindLabProposal(id);
                if (p.UserId == me.Id) throw new HubError(403, "Non puoi votare la tua proposta.");
                bool voted = p.Voters.Add(me.Id);
                if (!voted) p.Voters.Remove(me.Id);
                string gameId = FindLabString(p.StringId).GameId;
                if (voted) RecordActivity(me.Id, "LAB_VOTE", gameId, "Voto a una proposta del Laboratorio");
                if (p.Status == "pending" && p.Voters.Count >= ApiPaths.LabVoteThreshold)
                {
                    foreach (HubLabProposal old in _labProposals)
                        if (old.StringId == p.StringId && old.Status == "accepted") old.Status = "superseded";
                    p.Status = "accepted";
                    p.Accepted = DateTime.UtcNow;
                    RecordActivity(p.UserId, "TRANSLATION_ACCEPTED", gameId, "Traduzione accettata nel Laboratorio",
                        AcceptedTranslationPoints);
                }
                return HubResponse.Json(200, Obj("voted", voted, "votes", p.Voters.Count));
            }
        }

        private HubResponse LabComments(HubRequest r)
        {
            HubUser me = OptionalUser(r);
            int id = IdParam(r, "id");
            lock (_sync)
            {
                FindLabProposal(id);
                List<object> list = new List<object>();
                foreach (HubLabComment c in _labCommentList)
                    if (c.ProposalId == id)
                        list.Add(Obj("id", c.Id, "body", c.Body, "nickname", NicknameOf(c.UserId), "mine", me != null && c.UserId == me.Id));
                return HubResponse.Json(200, Obj("comments", list));
            }
        }

        private HubResponse LabComment(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            string body = r.JsonString("body").Trim();
            if (body.Length == 0) throw new HubError(400, "Scrivi il commento.");
            lock (_sync)
            {
                FindLabProposal(id);
                HubLabComment c = new HubLabComment { Id = _nextLabCommentId++, ProposalId = id, UserId = me.Id, Body = body };
                _labCommentList.Add(c);
                return HubResponse.Json(201, Obj("id", c.Id));
            }
        }

        /// <summary>An admin or a Guardian of the string's game, on a pending proposal only.</summary>
        private HubResponse LabHighlight(HubRequest r)
        {
            HubUser me = RequireUser(r);
            int id = IdParam(r, "id");
            bool highlighted = r.JsonString("highlighted") == "true";
            lock (_sync)
            {
                HubLabProposal p = FindLabProposal(id);
                if (!me.IsAdmin && !IsGuardian(me.Id, FindLabString(p.StringId).GameId))
                    throw new HubError(403, "Solo un admin o un Guardian del gioco può evidenziare le proposte.");
                if (p.Status != "pending") throw new HubError(409, "Si possono evidenziare solo le proposte in attesa.");
                p.Highlighted = highlighted;
            }
            return HubResponse.Json(200, Obj("highlighted", highlighted));
        }

        /// <summary>The Lab string of a published package entry, created on first use (one per game and key).</summary>
        private HubResponse LabFromPatch(HubRequest r)
        {
            RequireUser(r);
            string gameId = r.JsonString("gameId").Trim();
            string key = r.JsonString("sourceKey").Trim();
            if (gameId.Length == 0 || key.Length == 0) throw new HubError(400, "Gioco o chiave della stringa mancante.");
            lock (_sync)
            {
                HubLabString s = _labStringList.Find(x => SameGame(x.GameId, gameId) && x.Key == key);
                if (s != null) return HubResponse.Json(200, Obj("id", s.Id));
                string context = r.JsonString("context").Trim();
                s = new HubLabString
                {
                    Id = _nextLabStringId++,
                    GameId = gameId,
                    Source = r.JsonString("sourceText"),
                    Context = context.Length == 0 ? "altro" : context,
                    Key = key
                };
                _labStringList.Add(s);
                return HubResponse.Json(201, Obj("id", s.Id));
            }
        }

        /// <summary>The version is the time of the latest acceptance; "" when the game has no accepted correction.</summary>
        private HubResponse LabOverlay(HubRequest r)
        {
            string gameId = r.Param("gameId").Trim();
            lock (_sync)
            {
                List<HubLabProposal> accepted = AcceptedOn(gameId);
                DateTime latest = DateTime.MinValue;
                foreach (HubLabProposal p in accepted)
                    if (p.Accepted > latest) latest = p.Accepted;
                return HubResponse.Json(200, Obj("overlay", Obj("version", accepted.Count == 0 ? "" : Iso(latest))));
            }
        }

        private HubResponse LabOverlayFile(HubRequest r)
        {
            string gameId = r.Param("gameId").Trim();
            lock (_sync)
            {
                List<object> patches = new List<object>();
                foreach (HubLabProposal p in AcceptedOn(gameId))
                {
                    HubLabString s = FindLabString(p.StringId);
                    patches.Add(Obj("textIt", p.TextIt, "sourceText", s.Source, "sourceKey", s.Key));
                }
                return HubResponse.Json(200, Obj("patches", patches));
            }
        }

        /// <summary>
        /// The authors of the game's accepted corrections and the testers who sent an outcome for a
        /// beta of that version. The hub keeps no release history, so every accepted correction of
        /// the game counts.
        /// </summary>
        private HubResponse ReleaseCredits(HubRequest r)
        {
            string gameId = r.Param("gameId").Trim();
            string version = r.Param("version").Trim();
            lock (_sync)
            {
                List<KeyValuePair<int, string>> who = new List<KeyValuePair<int, string>>();
                Dictionary<string, int> counts = new Dictionary<string, int>();
                int corrections = 0;
                foreach (HubLabProposal p in _labProposals)
                {
                    if (p.Status == "pending" || !SameGame(FindLabString(p.StringId).GameId, gameId)) continue;
                    corrections++;
                    Credit(who, counts, p.UserId, "traduzione");
                }
                foreach (HubBeta b in _betas)
                    if (SameGame(b.GameId, gameId) && b.Version == version)
                        foreach (int userId in b.Results.Keys) Credit(who, counts, userId, "beta test");
                who.Sort((a, b) => counts[b.Key + "|" + b.Value].CompareTo(counts[a.Key + "|" + a.Value]));
                List<object> contributors = new List<object>();
                List<string> featured = new List<string>();
                HashSet<int> people = new HashSet<int>();
                foreach (KeyValuePair<int, string> c in who)
                {
                    string nick = NicknameOf(c.Key);
                    contributors.Add(Obj("userId", c.Key, "nickname", nick, "role", c.Value, "contributionCount", counts[c.Key + "|" + c.Value]));
                    if (people.Add(c.Key) && featured.Count < 3) featured.Add(nick);
                }
                return HubResponse.Json(200, Obj("credits", Obj("gameId", gameId, "version", version,
                    "contributorCount", people.Count, "correctionCount", corrections, "featuredNames", featured,
                    "contributors", contributors)));
            }
        }

        private static void Credit(List<KeyValuePair<int, string>> who, Dictionary<string, int> counts, int userId, string role)
        {
            string key = userId + "|" + role;
            if (!counts.ContainsKey(key))
            {
                counts[key] = 0;
                who.Add(new KeyValuePair<int, string>(userId, role));
            }
            counts[key]++;
        }

        /// <summary>Under _sync: the proposals that are the current Italian of a string of the game.</summary>
        private List<HubLabProposal> AcceptedOn(string gameId)
        {
            return _labProposals.FindAll(p => p.Status == "accepted" && SameGame(FindLabString(p.StringId).GameId, gameId));
        }

        /// <summary>Under _sync; 404 when missing.</summary>
        private HubLabString FindLabString(int id)
        {
            HubLabString s = _labStringList.Find(x => x.Id == id);
            if (s == null) throw new HubError(404, "Stringa non trovata.");
            return s;
        }

        /// <summary>Under _sync; 404 when missing.</summary>
        private HubLabProposal FindLabProposal(int id)
        {
            HubLabProposal p = _labProposals.Find(x => x.Id == id);
            if (p == null) throw new HubError(404, "Proposta non trovata.");
            return p;
        }
    }
}
