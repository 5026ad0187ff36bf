// Part of the small working replacement of the hub for tests and local runs: reports
// (segnalazioni), their screenshots and message threads, and the admin queue.
using System;
using System.Collections.Generic;

namespace GarsaZo.Hub
{
    public sealed class HubReport
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Nickname { get; set; } = "";
        public string GameId { get; set; } = "";
        public string GameName { get; set; } = "";
        public string Type { get; set; } = "error";
        public string Status { get; set; } = "open";
        public string Note { get; set; } = "";
        public string Versione { get; set; } = "";
        public byte[] Screenshot { get; set; }
        public string ScreenshotType { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.UtcNow;
        /// <summary>New for the admins: set on creation and on each message of the author.</summary>
        public bool UnreadByAdmin { get; set; } = true;
        /// <summary>New for the author: set on each admin message.</summary>
        public bool UnreadByOwner { get; set; }
        /// <summary>The author already got the points for a fixed report.</summary>
        public bool Credited { get; set; }
        public List<HubReportMessage> Messages { get; set; } = new List<HubReportMessage>();
    }

    public sealed class HubReportMessage
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Nickname { get; set; } = "";
        public bool IsAdmin { get; set; }
        public string Body { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.UtcNow;
    }

    public sealed partial class HubServer
    {
        private const int ReportPoints = 5;
        private const int FixedReportPoints = 10;
        private static readonly string[] ReportStatuses = { "open", "in_progress", "done", "ignored" };

        private readonly List<HubReport> _reports = new List<HubReport>();
        private int _nextReportId = 1;
        private int _nextMessageId = 1;

        /// <summary>Multipart (with an optional screenshot in "immagine") or JSON (the broken alert).</summary>
        private HubResponse SubmitReport(HubRequest r)
        {
            HubUser me = RequireUser(r);
            Func<string, string> field = r.IsMultipart ? (Func<string, string>)r.Field : r.JsonString;
            string type = field("type").Trim();
            if (type.Length == 0) type = "error";
            string note = field("note").Trim();
            string gameId = field("gameId").Trim();
            string versione = field("versione").Trim();
            if (gameId.Length == 0) throw new HubError(400, "Manca il gioco della segnalazione.");
            if (type != "broken" && note.Length < 8) throw new HubError(400, "La segnalazione deve almeno avere 8 caratteri.");

            HubPart image = r.IsMultipart ? r.Part("immagine") : null;
            string imageType = "";
            if (image != null && image.Data.Length > 0)
            {
                imageType = ImageType(image.Data);
                if (imageType.Length == 0) throw new HubError(400, "La schermata deve essere un'immagine.");
            }

            HubReport rep;
            lock (_sync)
            {
                if (type == "broken")
                    foreach (HubReport old in _reports)
                        if (old.UserId == me.Id && old.Type == "broken" && old.Versione == versione
                            && string.Equals(old.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                            throw new HubError(409, "Hai già segnalato che questa versione della traduzione non funziona.");
                rep = new HubReport
                {
                    Id = _nextReportId++,
                    UserId = me.Id,
                    Nickname = me.Nickname,
                    GameId = gameId,
                    GameName = field("gioco").Trim(),
                    Type = type,
                    Note = note,
                    Versione = versione,
                    Screenshot = imageType.Length > 0 ? image.Data : null,
                    ScreenshotType = imageType
                };
                _reports.Add(rep);
            }
            RecordActivity(me.Id, "REPORT_SENT", gameId, "Segnalazione inviata", ReportPoints);
            return HubResponse.Json(201, Obj("id", rep.Id));
        }

        private HubResponse ListMyReports(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync)
            {
                List<object> list = new List<object>();
                for (int i = _reports.Count - 1; i >= 0; i--)
                    if (_reports[i].UserId == me.Id) list.Add(ReportJson(_reports[i], false));
                return HubResponse.Json(200, Obj("reports", list));
            }
        }

        private HubResponse AdminListReports(HubRequest r)
        {
            RequireAdmin(r);
            lock (_sync)
            {
                List<object> list = new List<object>();
                for (int i = _reports.Count - 1; i >= 0; i--) list.Add(ReportJson(_reports[i], true));
                return HubResponse.Json(200, Obj("non_lette", UnreadForAdmins(), "reports", list));
            }
        }

        /// <summary>For an admin the unread tickets of the queue, for anyone else their own.</summary>
        private HubResponse UnreadReports(HubRequest r)
        {
            HubUser me = RequireUser(r);
            lock (_sync)
            {
                int n = 0;
                if (me.IsAdmin) n = UnreadForAdmins();
                else
                    foreach (HubReport rep in _reports)
                        if (rep.UserId == me.Id && rep.UnreadByOwner) n++;
                return HubResponse.Json(200, Obj("count", n));
            }
        }

        /// <summary>Opening a ticket marks it read for whoever opens it.</summary>
        private HubResponse ReportDetail(HubRequest r, bool adminRoute)
        {
            HubUser me = adminRoute ? RequireAdmin(r) : RequireUser(r);
            lock (_sync)
            {
                HubReport rep = FindReport(r, me, adminRoute);
                if (adminRoute) rep.UnreadByAdmin = false;
                else if (rep.UserId == me.Id) rep.UnreadByOwner = false;
                return HubResponse.Json(200, DetailJson(rep, adminRoute));
            }
        }

        private HubResponse ReportScreenshot(HubRequest r, bool adminRoute)
        {
            HubUser me = adminRoute ? RequireAdmin(r) : RequireUser(r);
            lock (_sync)
            {
                HubReport rep = FindReport(r, me, adminRoute);
                if (rep.Screenshot == null) throw new HubError(404, "Questa segnalazione non ha una schermata.");
                return HubResponse.Bytes(200, rep.Screenshot, rep.ScreenshotType);
            }
        }

        private HubResponse PostReportMessage(HubRequest r, bool adminRoute)
        {
            HubUser me = adminRoute ? RequireAdmin(r) : RequireUser(r);
            string body = r.JsonString("body").Trim();
            if (body.Length < 2) throw new HubError(400, "Scrivi almeno un paio di caratteri.");
            lock (_sync)
            {
                HubReport rep = FindReport(r, me, adminRoute);
                rep.Messages.Add(new HubReportMessage
                {
                    Id = _nextMessageId++,
                    UserId = me.Id,
                    Nickname = me.Nickname,
                    IsAdmin = me.IsAdmin,
                    Body = body
                });
                if (me.Id == rep.UserId) rep.UnreadByAdmin = true;
                else rep.UnreadByOwner = true;
                return HubResponse.Json(201, DetailJson(rep, adminRoute));
            }
        }

        /// <summary>An admin edits only their own messages.</summary>
        private HubResponse EditReportMessage(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            int messageId = IdParam(r, "messageId");
            string body = r.JsonString("body").Trim();
            if (body.Length < 2) throw new HubError(400, "Scrivi almeno un paio di caratteri.");
            lock (_sync)
            {
                HubReport rep = FindReport(r, me, true);
                HubReportMessage msg = rep.Messages.Find(m => m.Id == messageId);
                if (msg == null) throw new HubError(404, "Messaggio non trovato.");
                if (msg.UserId != me.Id) throw new HubError(403, "Puoi modificare solo i tuoi messaggi.");
                msg.Body = body;
                return HubResponse.Json(200, DetailJson(rep, true));
            }
        }

        /// <summary>The first time a report becomes "done" its author gets the points for it.</summary>
        private HubResponse SetReportStatus(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            string status = r.JsonString("status").Trim();
            if (Array.IndexOf(ReportStatuses, status) < 0) throw new HubError(400, "Stato non valido.");
            HubReport rep;
            bool credit = false;
            lock (_sync)
            {
                rep = FindReport(r, me, true);
                rep.Status = status;
                if (status == "done" && !rep.Credited && _users.ContainsKey(rep.UserId))
                {
                    rep.Credited = true;
                    credit = true;
                }
            }
            if (credit) RecordActivity(rep.UserId, "REPORT_FIXED", rep.GameId, "Segnalazione sistemata", FixedReportPoints);
            lock (_sync) return HubResponse.Json(200, Obj("report", ReportJson(rep, true)));
        }

        private HubResponse DeleteReport(HubRequest r)
        {
            HubUser me = RequireAdmin(r);
            lock (_sync)
            {
                _reports.Remove(FindReport(r, me, true));
                return HubResponse.Json(200, Obj("ok", true));
            }
        }

        /// <summary>Under _sync. Outside the admin routes only the author (or an admin) may see a report.</summary>
        private HubReport FindReport(HubRequest r, HubUser me, bool adminRoute)
        {
            int id = IdParam(r, "id");
            HubReport rep = _reports.Find(x => x.Id == id);
            if (rep == null) throw new HubError(404, "Segnalazione non trovata.");
            if (!adminRoute && rep.UserId != me.Id && !me.IsAdmin)
                throw new HubError(403, "Questa segnalazione non è tua.");
            return rep;
        }

        private int UnreadForAdmins()
        {
            int n = 0;
            foreach (HubReport rep in _reports)
                if (rep.UnreadByAdmin) n++;
            return n;
        }

        private static Dictionary<string, object> ReportJson(HubReport rep, bool forAdmin)
        {
            return Obj("id", rep.Id, "gameId", rep.GameId, "gameName", rep.GameName, "type", rep.Type,
                "status", rep.Status, "note", rep.Note, "nickname", rep.Nickname, "createdAt", Iso(rep.Created),
                "patchVersion", rep.Versione, "unread", forAdmin ? rep.UnreadByAdmin : rep.UnreadByOwner,
                "hasScreenshot", rep.Screenshot != null);
        }

        private static Dictionary<string, object> DetailJson(HubReport rep, bool forAdmin)
        {
            List<object> messages = new List<object>();
            foreach (HubReportMessage m in rep.Messages)
                messages.Add(Obj("id", m.Id, "body", m.Body, "nickname", m.Nickname, "isAdmin", m.IsAdmin,
                    "createdAt", Iso(m.Created)));
            return Obj("report", ReportJson(rep, forAdmin), "messages", messages);
        }
    }
}
