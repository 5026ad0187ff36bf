// Part of the small working replacement of the hub for tests and local runs: the per-game Guardian
// roles an admin assigns, and the candidates suggested from what users did on a game.
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubGuardian
    {
        public string GameId { get; set; } = "";
        public int UserId { get; set; }
        public DateTime Assigned { get; set; } = DateTime.UtcNow;
    }

    public sealed partial class HubServer
    {
        private readonly List<HubGuardian> _guardians = new List<HubGuardian>();

        private HubResponse GameGuardians(HubRequest r)
        {
            string gameId = r.Param("gameId").Trim();
            return GuardianList("guardians", g => SameGame(g.GameId, gameId));
        }

        private HubResponse MyGuardianships(HubRequest r)
        {
            HubUser me = RequireUser(r);
            return GuardianList("guardianships", g => g.UserId == me.Id);
        }

        private HubResponse AdminGuardians(HubRequest r)
        {
            RequireAdmin(r);
            return GuardianList("guardians", g => true);
        }

        /// <summary>
        /// Users who did something on the game and are not its Guardians yet, most accepted
        /// translations first. Only a list: nobody is assigned automatically.
        /// </summary>
        private HubResponse GuardianCandidates(HubRequest r)
        {
            RequireAdmin(r);
            string gameId = r.Param("gameId").Trim();
            lock (_sync)
            {
                Dictionary<int, int> actions = new Dictionary<int, int>();
                foreach (HubActivity a in _activity)
                    if (SameGame(a.GameId, gameId) && _users.ContainsKey(a.UserId) && !IsGuardian(a.UserId, gameId))
                        actions[a.UserId] = (actions.ContainsKey(a.UserId) ? actions[a.UserId] : 0) + 1;
                Dictionary<int, int> accepted = new Dictionary<int, int>();
                foreach (int id in actions.Keys) accepted[id] = AcceptedOnGame(id, gameId);
                List<int> ids = new List<int>(actions.Keys);
                ids.Sort((x, y) => accepted[x] != accepted[y] ? accepted[y].CompareTo(accepted[x]) : actions[y].CompareTo(actions[x]));
                List<object> list = new List<object>();
                foreach (int id in ids)
                    list.Add(Obj("userId", id, "nickname", NicknameOf(id), "acceptedOnGame", accepted[id],
                        "reason", accepted[id] + " traduzioni accettate, " + actions[id] + " contributi su " + gameId));
                return HubResponse.Json(200, Obj("candidates", list));
            }
        }

        /// <summary>Assigning someone who already guards the game returns the existing role.</summary>
        private HubResponse AssignGuardian(HubRequest r)
        {
            RequireAdmin(r);
            string gameId = r.Param("gameId").Trim();
            int userId = JsonInt(r, "userId", 0);
            lock (_sync)
            {
                if (!_users.ContainsKey(userId)) throw new HubError(404, "Utente non trovato.");
                HubGuardian g = _guardians.Find(x => x.UserId == userId && SameGame(x.GameId, gameId));
                int status = 200;
                if (g == null)
                {
                    g = new HubGuardian { GameId = gameId, UserId = userId };
                    _guardians.Add(g);
                    status = 201;
                }
                return HubResponse.Json(status, Obj("guardian", GuardianJson(g)));
            }
        }

        private HubResponse RevokeGuardian(HubRequest r)
        {
            RequireAdmin(r);
            string gameId = r.Param("gameId").Trim();
            int userId = IdParam(r, "userId");
            lock (_sync)
            {
                if (_guardians.RemoveAll(x => x.UserId == userId && SameGame(x.GameId, gameId)) == 0)
                    throw new HubError(404, "Questo utente non è Guardian del gioco.");
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse GuardianList(string key, Predicate<HubGuardian> which)
        {
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubGuardian g in _guardians)
                    if (which(g)) list.Add(GuardianJson(g));
                return HubResponse.Json(200, Obj(key, list));
            }
        }

        /// <summary>Under _sync.</summary>
        private bool IsGuardian(int userId, string gameId)
        {
            return _guardians.Exists(g => g.UserId == userId && SameGame(g.GameId, gameId));
        }

        /// <summary>Under _sync: the user's translations accepted on the game.</summary>
        private int AcceptedOnGame(int userId, string gameId)
        {
            int n = 0;
            foreach (HubActivity a in _activity)
                if (a.UserId == userId && a.Kind == "TRANSLATION_ACCEPTED" && SameGame(a.GameId, gameId)) n++;
            return n;
        }

        private Dictionary<string, object> GuardianJson(HubGuardian g)
        {
            return Obj("userId", g.UserId, "nickname", NicknameOf(g.UserId), "gameId", g.GameId, "assignedAt", Iso(g.Assigned));
        }
    }
}
