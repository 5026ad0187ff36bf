// Part of the small working replacement of the hub for tests and local runs: accounts, tokens,
// the profile, avatars and the admin users list.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using GarsaZo.Core.Accounts;
using GarsaZo.Core.Security;

namespace GarsaZo.Hub
{
    public sealed partial class HubServer
    {
        private const int AvatarMaxBytes = 2 * 1024 * 1024;

        private HubResponse Register(HubRequest r)
        {
            string email = r.JsonString("email").Trim().ToLowerInvariant();
            string password = r.JsonString("password");
            string nickname = r.JsonString("nickname").Trim();
            if (!AccountValidators.IsEmailValid(email)) throw new HubError(400, "Inserisci un indirizzo email valido.");
            if (!AccountValidators.IsNicknameValid(nickname)) throw new HubError(400, "Inserisci un nickname di almeno 3 caratteri.");
            string weak = AccountValidators.StrongPasswordMessage(password);
            if (weak != null) throw new HubError(400, weak);

            HubUser user;
            lock (_sync)
            {
                foreach (HubUser u in _users.Values)
                {
                    if (u.Email == email) throw new HubError(409, "Esiste già un account con questa email.");
                    if (string.Equals(u.Nickname, nickname, StringComparison.OrdinalIgnoreCase))
                        throw new HubError(409, "Questo nickname è già in uso.");
                }
                user = new HubUser
                {
                    Id = _nextUserId++,
                    Email = email,
                    Nickname = nickname,
                    Password = password,
                    IsAdmin = _settings.AdminEmails.Contains(email)
                };
                _users[user.Id] = user;
            }
            return HubResponse.Json(201, AuthBody(user));
        }

        private HubResponse Login(HubRequest r)
        {
            string email = r.JsonString("email").Trim().ToLowerInvariant();
            string password = r.JsonString("password");
            lock (_sync)
            {
                foreach (HubUser u in _users.Values)
                    if (u.Email == email && u.Password == password)
                        return HubResponse.Json(200, AuthBody(u));
            }
            // Not 401: that status is kept for a missing or unknown token.
            throw new HubError(403, "Email o password non corretti.");
        }

        private HubResponse Logout(HubRequest r)
        {
            RequireUser(r);
            lock (_sync) _tokens.Remove(r.Token);
            return HubResponse.Json(200, Obj("ok", true));
        }

        /// <summary>The same answer whether or not the address has an account.</summary>
        private HubResponse ForgotPassword(HubRequest r)
        {
            string email = r.JsonString("email").Trim().ToLowerInvariant();
            if (!AccountValidators.IsEmailValid(email)) throw new HubError(400, "Inserisci un indirizzo email valido.");
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse GetMe(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync)
            {
                List<object> reports = new List<object>();
                int fixedCount = 0, open = 0, inProgress = 0;
                foreach (HubReport rep in _reports)
                {
                    if (rep.UserId != me.Id) continue;
                    reports.Add(Obj("id", rep.Id, "gameId", rep.GameId, "type", rep.Type, "status", rep.Status, "note", rep.Note));
                    if (rep.Status == "done") fixedCount++;
                    else if (rep.Status == "open") open++;
                    else if (rep.Status == "in_progress") inProgress++;
                }
                // The user's own requests and the ones they voted for.
                List<object> requests = new List<object>();
                int mine = 0;
                foreach (HubTranslationRequest q in _requests)
                {
                    if (q.UserId == me.Id) mine++;
                    if (q.UserId == me.Id || q.Voters.Contains(me.Id)) requests.Add(RequestJson(q, me));
                }
                return HubResponse.Json(200, Obj(
                    "user", UserJson(me),
                    "stats", Obj("punti", PointsOf(me.Id), "segnalazioni", reports.Count, "sistemate", fixedCount,
                        "votiDati", VotesGivenBy(me.Id), "aperte", open, "inCorso", inProgress, "richiesteMie", mine),
                    "segnalazioni", reports,
                    "richieste", requests));
            }
        }

        private HubResponse ChangePassword(HubRequest r)
        {
            HubUser me = RequireUser(r);
            string weak = AccountValidators.StrongPasswordMessage(r.JsonString("newPassword"));
            lock (_sync)
            {
                // Not 401, which would log the user out.
                if (r.JsonString("currentPassword") != me.Password)
                    throw new HubError(403, "La password attuale non è corretta.");
                if (weak != null) throw new HubError(400, weak);
                me.Password = r.JsonString("newPassword");
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse DeleteMe(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync)
            {
                if (r.JsonString("password") != me.Password)
                    throw new HubError(403, "Password non corretta.");
                RemoveUser(me.Id);
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse UploadAvatar(HubRequest r)
        {
            HubUser me = RequireUser(r);
            HubPart part = r.Part("avatar");
            if (part == null || part.Data.Length == 0) throw new HubError(400, "Immagine assente.");
            if (part.Data.Length > AvatarMaxBytes) throw new HubError(413, "L'avatar è troppo grande (max 2 MB).");
            string type = ImageType(part.Data);
            if (type != "image/png" && type != "image/jpeg")
                throw new HubError(400, "L'avatar deve essere un'immagine PNG o JPEG.");
            lock (_sync)
            {
                me.Avatar = part.Data;
                me.AvatarContentType = type;
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse DeleteAvatar(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync)
            {
                me.Avatar = null;
                me.AvatarContentType = "";
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        private HubResponse GetAvatar(HubRequest r)
        {
            int id = IdParam(r, "userId");
            lock (_sync)
            {
                HubUser u;
                if (!_users.TryGetValue(id, out u) || u.Avatar == null) throw new HubError(404, "Avatar non trovato.");
                return HubResponse.Bytes(200, u.Avatar, u.AvatarContentType);
            }
        }

        private HubResponse AdminListUsers(HubRequest r)
        {
            RequireAdmin(r);
            lock (_sync)
            {
                List<object> list = new List<object>();
                foreach (HubUser u in _users.Values)
                {
                    int reports = 0, fixedCount = 0, requests = 0;
                    foreach (HubReport rep in _reports)
                        if (rep.UserId == u.Id) { reports++; if (rep.Status == "done") fixedCount++; }
                    foreach (HubTranslationRequest q in _requests)
                        if (q.UserId == u.Id) requests++;
                    list.Add(Obj("id", u.Id, "email", u.Email, "nickname", u.Nickname, "isAdmin", u.IsAdmin,
                        "points", PointsOf(u.Id), "segnalazioni", reports, "sistemate", fixedCount,
                        "richieste", requests, "voti", VotesGivenBy(u.Id)));
                }
                return HubResponse.Json(200, Obj("users", list));
            }
        }

        private HubResponse AdminDeleteUser(HubRequest r)
        {
            RequireAdmin(r);
            int id = IdParam(r, "userId");
            lock (_sync)
            {
                if (!_users.ContainsKey(id)) throw new HubError(404, "Utente non trovato.");
                RemoveUser(id);
            }
            return HubResponse.Json(200, Obj("ok", true));
        }

        /// <summary>
        /// Under _sync. The account, its sessions, its requests, its votes and its activity go; its
        /// reports stay in the admin queue with no nickname, on the report and in its thread.
        /// </summary>
        private void RemoveUser(int id)
        {
            _users.Remove(id);
            List<string> tokens = new List<string>();
            foreach (KeyValuePair<string, int> t in _tokens)
                if (t.Value == id) tokens.Add(t.Key);
            foreach (string t in tokens) _tokens.Remove(t);
            _requests.RemoveAll(q => q.UserId == id);
            foreach (HubTranslationRequest q in _requests) q.Voters.Remove(id);
            foreach (HubReport rep in _reports)
            {
                if (rep.UserId == id) rep.Nickname = "";
                foreach (HubReportMessage m in rep.Messages)
                    if (m.UserId == id) m.Nickname = "";
            }
            _activity.RemoveAll(a => a.UserId == id);
        }

        /// <summary>A new session token for the user, and the login/register body carrying it.</summary>
        private Dictionary<string, object> AuthBody(HubUser u)
        {
            byte[] raw = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            string token = HexCodec.BytesToHex(raw);
            lock (_sync) _tokens[token] = u.Id;
            return Obj("token", token, "user", UserJson(u));
        }

        private static Dictionary<string, object> UserJson(HubUser u)
        {
            return Obj("id", u.Id, "email", u.Email, "nickname", u.Nickname, "isAdmin", u.IsAdmin);
        }

        /// <summary>Under _sync: the sum of the points in the user's activity.</summary>
        private int PointsOf(int userId)
        {
            int points = 0;
            foreach (HubActivity a in _activity)
                if (a.UserId == userId) points += a.Points;
            return points;
        }

        /// <summary>The image type from the first bytes: PNG, JPEG, GIF or BMP, else "".</summary>
        private static string ImageType(byte[] data)
        {
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G') return "image/png";
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return "image/jpeg";
            if (data.Length >= 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F') return "image/gif";
            if (data.Length >= 2 && data[0] == 'B' && data[1] == 'M') return "image/bmp";
            return "";
        }
    }
}
