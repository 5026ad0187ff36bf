/*
 * Builds the relative paths of the hub's v1 API, which the clients join to a hub base with
 * CombineUrl. Members that take a game id, nickname or version escape it with Uri.EscapeDataString
 * and turn null into an empty segment. Numeric ids, and the string ids of the request and lab
 * proposal and string routes, are appended as given, so they must already be path-safe. A few
 * members carry rules: Reports picks a route from flags, Leaderboard clamps its limit, and
 * UserAvatar can return null. ResetPasswordSite builds a site URL rather than an API path.
 */
using System;

namespace GarsaZo.Core.Http
{
    public static class ApiPaths
    {
        public const int LabVoteThreshold = 5;

        /// <summary>
        /// The flags are checked in a fixed order. Unread wins over everything else, then a missing
        /// id gives the list route, then screenshot beats messages, and messageId only counts when
        /// messages is true. For example, Reports(true, "42", messages: true, messageId: "7") gives
        /// "/api/v1/admin/reports/42/messages/7".
        /// </summary>
        public static string Reports(bool admin, string id = null, bool screenshot = false,
            bool unread = false, bool messages = false, string messageId = null)
        {
            // This route ignores admin and id entirely.
            if (unread) return "/api/v1/reports/unread";
            string listRoute = admin ? "/api/v1/admin/reports" : "/api/v1/reports";
            if (string.IsNullOrEmpty(id)) return listRoute;
            string baseId = listRoute + "/" + id;
            // Screenshot is checked before messages, so when both are set the screenshot path is
            // returned.
            if (screenshot) return baseId + "/screenshot";
            if (messages)
            {
                if (!string.IsNullOrEmpty(messageId)) return baseId + "/messages/" + messageId;
                return baseId + "/messages";
            }
            return baseId;
        }

        /// <summary>
        /// Clamps the limit to 1..50: 0 gives limit=1, 100 gives limit=50, and the default gives
        /// limit=20.
        /// </summary>
        public static string Leaderboard(int limit = 20)
        {
            int n = limit;
            if (n < 1) n = 1;
            if (n > 50) n = 50;
            return "/api/v1/leaderboard?limit=" + n;
        }

        /// <summary>
        /// Same path as Me with the query profile=1 added.
        /// </summary>
        public static string MeProfile { get { return "/api/v1/me?profile=1"; } }
        public static string Me { get { return "/api/v1/me"; } }
        public static string MePassword { get { return "/api/v1/me/password"; } }
        public static string MeAvatar { get { return "/api/v1/me/avatar"; } }
        public static string AuthRegister { get { return "/api/v1/auth/register"; } }
        public static string AuthLogin { get { return "/api/v1/auth/login"; } }
        public static string AuthLogout { get { return "/api/v1/auth/logout"; } }
        public static string AuthPasswordForgot { get { return "/api/v1/auth/password/forgot"; } }
        public static string AuthPasswordReset { get { return "/api/v1/auth/password/reset"; } }
        public static string AdminUsers { get { return "/api/v1/admin/users"; } }
        public static string AdminGames { get { return "/api/v1/admin/games"; } }

        public static string CommunityMe { get { return "/api/v1/community/me"; } }
        public static string CommunityMeBadges { get { return "/api/v1/community/me/badges"; } }
        public static string CommunityDashboard { get { return "/api/v1/community/dashboard"; } }
        public static string CommunityMissions { get { return "/api/v1/community/missions"; } }
        public static string CommunityActivity { get { return "/api/v1/community/activity"; } }
        public static string CommunityMeFollows { get { return "/api/v1/community/me/follows"; } }
        public static string CommunityRoadmap { get { return "/api/v1/community/roadmap"; } }
        public static string CommunityBetas { get { return "/api/v1/community/betas"; } }
        public static string AdminCommunityBetas { get { return "/api/v1/admin/community/betas"; } }
        public static string CommunityEvents { get { return "/api/v1/community/events"; } }
        public static string AdminCommunityEvents { get { return "/api/v1/admin/community/events"; } }
        public static string CommunityMeGuardianships { get { return "/api/v1/community/me/guardianships"; } }
        public static string AdminCommunityGuardians { get { return "/api/v1/admin/community/guardians"; } }
        /// <summary>
        /// Both segments are escaped, so version "1.0 beta" becomes "1.0%20beta" and a "/" cannot
        /// add a path level.
        /// </summary>
        public static string CommunityReleaseCredits(string gameId, string version)
        {
            return "/api/v1/community/games/" + Uri.EscapeDataString(gameId ?? "") +
                "/releases/" + Uri.EscapeDataString(version ?? "") + "/credits";
        }
        public static string AdminCommunityGuardianCandidates(string gameId)
        {
            return "/api/v1/admin/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/guardian-candidates";
        }
        /// <summary>
        /// Integer ids need no escaping and are appended with their default string form.
        /// </summary>
        public static string AdminCommunityEvent(int id) { return "/api/v1/admin/community/events/" + id; }
        public static string CommunityGameGuardians(string gameId)
        {
            return "/api/v1/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/guardians";
        }
        public static string AdminCommunityGameGuardians(string gameId)
        {
            return "/api/v1/admin/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/guardians";
        }
        public static string AdminCommunityGameGuardian(string gameId, int userId)
        {
            return "/api/v1/admin/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/guardians/" + userId;
        }
        /// <summary>
        /// The proposal id goes in as an integer here, while the other lab proposal routes take it
        /// as an unescaped string.
        /// </summary>
        public static string LabProposalHighlight(int proposalId) { return "/api/v1/lab/proposals/" + proposalId + "/highlight"; }
        public static string CommunityBetaJoin(int id) { return "/api/v1/community/betas/" + id + "/join"; }
        public static string CommunityBetaResult(int id) { return "/api/v1/community/betas/" + id + "/result"; }
        public static string AdminCommunityBeta(int id) { return "/api/v1/admin/community/betas/" + id; }
        public static string AdminCommunityBetaResults(int id) { return "/api/v1/admin/community/betas/" + id + "/results"; }
        public static string CommunityGameGlossary(string gameId)
        {
            return "/api/v1/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/glossary";
        }
        public static string CommunityGameGlossaryPropose(string gameId)
        {
            return "/api/v1/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/glossary/proposals";
        }
        public static string AdminGlossaryProposals { get { return "/api/v1/admin/community/glossary/proposals"; } }
        public static string AdminGlossaryApprove(int id)
        {
            return "/api/v1/admin/community/glossary/proposals/" + id + "/approve";
        }
        public static string AdminGlossaryReject(int id)
        {
            return "/api/v1/admin/community/glossary/proposals/" + id + "/reject";
        }
        /// <summary>
        /// proposalId is inserted as given, unlike the escaped game ids.
        /// </summary>
        public static string LabProposalComments(string proposalId) { return "/api/v1/lab/proposals/" + proposalId + "/comments"; }
        public static string AdminCommunityRoadmap(int requestId) { return "/api/v1/admin/community/roadmap/" + requestId; }
        public static string CommunityMissionClaim(int missionId) { return "/api/v1/community/missions/" + missionId + "/claim"; }
        public static string CommunityGameFollow(string gameId)
        {
            return "/api/v1/community/games/" + Uri.EscapeDataString(gameId ?? "") + "/follow";
        }
        /// <summary>
        /// The nickname is escaped, so "a/b" stays a single segment, "a%2Fb".
        /// </summary>
        public static string CommunityUser(string nickname) { return "/api/v1/community/users/" + Uri.EscapeDataString(nickname ?? ""); }
        /// <summary>
        /// Used by AdminGamesClient.SetPublic for the PATCH that changes a game's visibility.
        /// </summary>
        public static string AdminGame(string gameId) { return "/api/v1/admin/games/" + Uri.EscapeDataString(gameId ?? ""); }

        /// <summary>
        /// Returns null instead of a path for ids of zero or below, so callers must check before
        /// combining it with a base URL.
        /// </summary>
        public static string UserAvatar(int userId)
        {
            if (userId <= 0) return null;
            return "/api/v1/users/" + userId + "/avatar";
        }

        /// <summary>URL pagina reset password sul sito.</summary>
        public static string ResetPasswordSite(string hubBase, string token = null)
        {
            string h = (hubBase ?? "").TrimEnd('/');
            if (string.IsNullOrEmpty(token)) return h + "/reset-password";
            // The token is escaped as a query value, so characters such as "+" or "&" survive the
            // round trip.
            return h + "/reset-password?token=" + Uri.EscapeDataString(token);
        }

        /// <summary>
        /// Requires at least 8 characters after trimming; null is invalid, and "  abcdefg " trims
        /// to 7 characters and fails.
        /// </summary>
        public static bool IsReportTextValid(string text)
        {
            return text != null && text.Trim().Length >= 8;
        }

        /// <summary>
        /// vote only matters when an id is given; with no id the list route comes back regardless.
        /// </summary>
        public static string Requests(string id = null, bool vote = false)
        {
            if (string.IsNullOrEmpty(id)) return "/api/v1/requests";
            if (vote) return "/api/v1/requests/" + id + "/vote";
            return "/api/v1/requests/" + id;
        }

        /// <summary>
        /// id takes precedence over gameId; gameId is used only as an escaped query parameter on
        /// the list route.
        /// </summary>
        public static string LabStrings(string id = null, string gameId = null)
        {
            if (!string.IsNullOrEmpty(id)) return "/api/v1/lab/strings/" + id;
            if (!string.IsNullOrEmpty(gameId)) return "/api/v1/lab/strings?gameId=" + Uri.EscapeDataString(gameId);
            return "/api/v1/lab/strings";
        }

        /// <summary>
        /// stringId is inserted unescaped and unchecked, so null gives an empty segment between the
        /// slashes.
        /// </summary>
        public static string LabProposals(string stringId)
        {
            return "/api/v1/lab/strings/" + stringId + "/proposals";
        }

        public static string LabProposalVote(string proposalId)
        {
            return "/api/v1/lab/proposals/" + proposalId + "/vote";
        }

        public static string LabProposalAccept(string proposalId)
        {
            return "/api/v1/lab/proposals/" + proposalId + "/accept";
        }

        public static string LabProposalReject(string proposalId)
        {
            return "/api/v1/lab/proposals/" + proposalId + "/reject";
        }

        /// <summary>
        /// The LabGame* routes escape the game id the same way as the community game routes.
        /// </summary>
        public static string LabGameQueue(string gameId)
        {
            return "/api/v1/lab/games/" + Uri.EscapeDataString(gameId ?? "") + "/queue";
        }

        public static string LabGamePublish(string gameId)
        {
            return "/api/v1/lab/games/" + Uri.EscapeDataString(gameId ?? "") + "/publish";
        }

        public static string LabGameOverlay(string gameId)
        {
            return "/api/v1/lab/games/" + Uri.EscapeDataString(gameId ?? "") + "/overlay";
        }

        public static string LabGameOverlayFile(string gameId)
        {
            // Same prefix as LabGameOverlay with "/file" appended.
            return "/api/v1/lab/games/" + Uri.EscapeDataString(gameId ?? "") + "/overlay/file";
        }

        public static string LabFromPatch { get { return "/api/v1/lab/strings/from-patch"; } }
    }
}
