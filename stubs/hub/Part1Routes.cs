// Part of the small working replacement of the hub for tests and local runs: the part-1 route
// table (accounts, catalog and releases, reports, requests, leaderboard, admin users and games)
// and small helpers the handlers share.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarsaZo.Hub
{
    public sealed partial class HubServer
    {
        private void MapPart1()
        {
            Map("POST", "/api/v1/auth/register", Register);
            Map("POST", "/api/v1/auth/login", Login);
            Map("POST", "/api/v1/auth/logout", Logout);
            Map("POST", "/api/v1/auth/password/forgot", ForgotPassword);
            Map("GET", "/api/v1/me", GetMe);
            Map("DELETE", "/api/v1/me", DeleteMe);
            Map("POST", "/api/v1/me/password", ChangePassword);
            Map("POST", "/api/v1/me/avatar", UploadAvatar);
            Map("DELETE", "/api/v1/me/avatar", DeleteAvatar);
            Map("GET", "/api/v1/users/{userId}/avatar", GetAvatar);
            Map("GET", "/api/v1/admin/users", AdminListUsers);
            Map("DELETE", "/api/v1/admin/users/{userId}", AdminDeleteUser);

            Map("GET", "/api/v1/catalog", GetCatalog);
            Map("GET", "/files/{name}", GetFile);
            Map("GET", "/api/v2/games/{gameId}/latest", GetGameLatest);
            Map("GET", "/api/v2/launcher/latest", GetLauncherLatest);
            Map("GET", "/api/v1/admin/games", AdminListGames);
            Map("PATCH", "/api/v1/admin/games/{gameId}", AdminSetGamePublic);

            Map("POST", "/api/v1/reports", SubmitReport);
            Map("GET", "/api/v1/reports", ListMyReports);
            Map("GET", "/api/v1/reports/unread", UnreadReports);
            Map("GET", "/api/v1/reports/{id}", r => ReportDetail(r, false));
            Map("GET", "/api/v1/reports/{id}/screenshot", r => ReportScreenshot(r, false));
            Map("POST", "/api/v1/reports/{id}/messages", r => PostReportMessage(r, false));
            Map("GET", "/api/v1/admin/reports", AdminListReports);
            Map("GET", "/api/v1/admin/reports/{id}", r => ReportDetail(r, true));
            Map("GET", "/api/v1/admin/reports/{id}/screenshot", r => ReportScreenshot(r, true));
            Map("POST", "/api/v1/admin/reports/{id}/messages", r => PostReportMessage(r, true));
            Map("PATCH", "/api/v1/admin/reports/{id}/messages/{messageId}", EditReportMessage);
            Map("PATCH", "/api/v1/admin/reports/{id}", SetReportStatus);
            Map("DELETE", "/api/v1/admin/reports/{id}", DeleteReport);

            Map("GET", "/api/v1/requests", ListRequests);
            Map("POST", "/api/v1/requests", CreateRequest);
            Map("POST", "/api/v1/requests/{id}/vote", ToggleRequestVote);
            Map("GET", "/api/v1/leaderboard", Leaderboard);
        }

        /// <summary>A JSON object from name/value pairs, in that order.</summary>
        private static Dictionary<string, object> Obj(params object[] pairs)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) o[(string)pairs[i]] = pairs[i + 1];
            return o;
        }

        /// <summary>One ISO-8601 format for every timestamp, so they sort as text.</summary>
        private static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>A positive int path parameter, else 404.</summary>
        private static int IdParam(HubRequest r, string name)
        {
            int id;
            if (!int.TryParse(r.Param(name), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0)
                throw new HubError(404, "Risorsa non trovata.");
            return id;
        }
    }
}
