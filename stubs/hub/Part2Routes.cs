// Part of the small working replacement of the hub for tests and local runs: the part-2 routes
// (community, events, betas, guardians, glossary, roadmap, lab and release credits) and the small
// helpers their handlers share.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarsaZo.Hub
{
    public sealed partial class HubServer
    {
        private void MapPart2()
        {
            Map("GET", "/api/v1/community/me", CommunityMe);
            Map("GET", "/api/v1/community/users/{nickname}", CommunityUser);
            Map("GET", "/api/v1/community/dashboard", CommunityDashboard);
            Map("GET", "/api/v1/community/activity", CommunityActivity);
            Map("POST", "/api/v1/community/missions/{id}/claim", ClaimMission);
            Map("POST", "/api/v1/community/games/{gameId}/follow", r => SetFollow(r, true));
            Map("DELETE", "/api/v1/community/games/{gameId}/follow", r => SetFollow(r, false));

            Map("GET", "/api/v1/community/events", r => ListEvents(r, false));
            Map("GET", "/api/v1/admin/community/events", r => ListEvents(r, true));
            Map("POST", "/api/v1/admin/community/events", CreateEvent);
            Map("PATCH", "/api/v1/admin/community/events/{id}", PatchEvent);

            Map("GET", "/api/v1/community/betas", r => ListBetas(r, false));
            Map("POST", "/api/v1/community/betas/{id}/join", JoinBeta);
            Map("POST", "/api/v1/community/betas/{id}/result", BetaResult);
            Map("GET", "/api/v1/admin/community/betas", r => ListBetas(r, true));
            Map("POST", "/api/v1/admin/community/betas", CreateBeta);
            Map("PATCH", "/api/v1/admin/community/betas/{id}", PatchBeta);
            Map("GET", "/api/v1/admin/community/betas/{id}/results", BetaResults);

            Map("GET", "/api/v1/community/games/{gameId}/guardians", GameGuardians);
            Map("GET", "/api/v1/community/me/guardianships", MyGuardianships);
            Map("GET", "/api/v1/admin/community/guardians", AdminGuardians);
            Map("GET", "/api/v1/admin/community/games/{gameId}/guardian-candidates", GuardianCandidates);
            Map("POST", "/api/v1/admin/community/games/{gameId}/guardians", AssignGuardian);
            Map("DELETE", "/api/v1/admin/community/games/{gameId}/guardians/{userId}", RevokeGuardian);

            Map("GET", "/api/v1/community/games/{gameId}/glossary", GameGlossary);
            Map("POST", "/api/v1/community/games/{gameId}/glossary/proposals", ProposeGlossaryTerm);
            Map("GET", "/api/v1/admin/community/glossary/proposals", AdminGlossaryProposals);
            Map("POST", "/api/v1/admin/community/glossary/proposals/{id}/approve", r => ReviewGlossaryTerm(r, true));
            Map("POST", "/api/v1/admin/community/glossary/proposals/{id}/reject", r => ReviewGlossaryTerm(r, false));

            Map("GET", "/api/v1/community/roadmap", Roadmap);
            Map("PATCH", "/api/v1/admin/community/roadmap/{requestId}", PatchRoadmap);

            Map("GET", "/api/v1/lab/strings", LabStrings);
            Map("POST", "/api/v1/lab/strings/from-patch", LabFromPatch);
            Map("GET", "/api/v1/lab/strings/{id}", LabString);
            Map("POST", "/api/v1/lab/strings/{id}/proposals", LabPropose);
            Map("POST", "/api/v1/lab/proposals/{id}/vote", LabVote);
            Map("GET", "/api/v1/lab/proposals/{id}/comments", LabComments);
            Map("POST", "/api/v1/lab/proposals/{id}/comments", LabComment);
            Map("POST", "/api/v1/lab/proposals/{id}/highlight", LabHighlight);
            Map("GET", "/api/v1/lab/games/{gameId}/overlay", LabOverlay);
            Map("GET", "/api/v1/lab/games/{gameId}/overlay/file", LabOverlayFile);

            Map("GET", "/api/v1/community/games/{gameId}/releases/{version}/credits", ReleaseCredits);
        }

        /// <summary>Under _sync: the user's nickname, "" for an account that was deleted.</summary>
        private string NicknameOf(int userId)
        {
            HubUser u;
            return _users.TryGetValue(userId, out u) ? u.Nickname : "";
        }

        /// <summary>An int member of the JSON body, or the fallback when missing or not an integer.</summary>
        private static int JsonInt(HubRequest r, string key, int fallback)
        {
            int n;
            return int.TryParse(r.JsonString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        /// <summary>The value of the list equal to s ignoring case (so in its canonical spelling), else null.</summary>
        private static string OneOf(string s, string[] values)
        {
            foreach (string v in values)
                if (string.Equals(v, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        private static bool SameGame(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
