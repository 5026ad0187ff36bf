/*
 * Checks translation requests against the shared hub: creation, duplicate detection, voting, the
 * leaderboard score, and the admin's user list with deletion. Titles and emails carry random
 * suffixes, because other tests in the "hub" collection use the same hub.
 */
using System;
using System.Linq;
using GarsaZo.Core.Http;
using Xunit;

namespace GarsaZo.Tests.Hub
{
    [Collection("hub")]
    public class RequestHubTests
    {
        private readonly HubFixture _hub;

        public RequestHubTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void RequestsListCreateDuplicateAndVote()
        {
            string author = _hub.NewUserToken("Chiede");
            string voter = _hub.NewUserToken("Vota");
            // The six-character suffix keeps the title unique across runs against the same hub.
            string title = "Città Perduta " + Guid.NewGuid().ToString("N").Substring(0, 6);
            RequestMutateResult created = RequestsClient.Create(_hub.Hub, author, title, "Versione Steam");
            Assert.True(created.Ok, created.Error);

            TranslationRequest listed = RequestsClient.List(_hub.Hub, author).Items.Single(q => q.Id == created.Id);
            Assert.True(listed.Mine);
            Assert.Equal("PC", listed.Platform);
            // The same request listed without a token is never marked as the caller's own.
            Assert.False(RequestsClient.List(_hub.Hub, null).Items.Single(q => q.Id == created.Id).Mine);

            // "Città Perduta " is 14 characters, so Substring(14) is the random suffix; the
            // duplicate differs in accent, case, spacing and punctuation, yet matches the existing
            // request.
            RequestMutateResult dup = RequestsClient.Create(_hub.Hub, voter, "  citta perduta!! " + title.Substring(14).ToUpperInvariant(), "");
            Assert.False(dup.Ok);
            // The refusal returns the request that already exists, so the caller can vote on it
            // instead.
            Assert.Equal(created.Id, dup.Existing.Id);

            RequestMutateResult vote = RequestsClient.ToggleVote(_hub.Hub, voter, created.Id);
            Assert.True(vote.Voted);
            Assert.Equal(1, vote.Votes);
            Assert.True(RequestsClient.List(_hub.Hub, voter).Items.Single(q => q.Id == created.Id).Voted);
            RequestMutateResult unvote = RequestsClient.ToggleVote(_hub.Hub, voter, created.Id);
            Assert.False(unvote.Voted);
            // A second toggle removes the vote, so the count is back to zero.
            Assert.Equal(0, unvote.Votes);
        }

        [Fact]
        public void LeaderboardCountsWhatUsersDid()
        {
            string token = _hub.NewUserToken("Classifica");
            string nick = MeClient.GetProfile(_hub.Hub, token).Nickname;
            RequestsClient.Create(_hub.Hub, token, "Classifica " + nick, "");
            int report = ReportsClient.Submit(_hub.Hub, token, "aniimo", "Aniimo", "Sottotitoli sfasati.", "error",
                "1.2.0", "IT", "installata", nick, null, null).Id;
            ReportsClient.SetStatus(_hub.Hub, _hub.AdminToken, report, "done");

            LeaderboardResult board = LeaderboardClient.List(_hub.Hub, 50);
            Assert.True(board.Ok, board.Error);
            // Three points for the request, five for the report, ten once it is done: 18 in all.
            Assert.Equal(3 + 5 + 10, board.Users.Single(u => u.Nickname == nick).Score);
            // The board must already be sorted by score, highest first.
            Assert.Equal(board.Users.Select(u => u.Score).OrderByDescending(s => s), board.Users.Select(u => u.Score));
            // The limit caps the list, so asking for 1 gives a single user.
            Assert.Single(LeaderboardClient.List(_hub.Hub, 1).Users);
        }

        [Fact]
        public void AdminListsUsersWithCountersAndDeletesOne()
        {
            string email = _hub.NewEmail();
            string token = _hub.Register(email, _hub.NewNickname("Utente"));
            RequestsClient.Create(_hub.Hub, token, "Admin " + email, "");

            AdminUserItem user = AdminUsersClient.List(_hub.Hub, _hub.AdminToken).Users.Single(u => u.Email == email);
            Assert.Equal(1, user.Richieste);
            // One request created gives the count 1 and three points.
            Assert.Equal(3, user.Points);
            Assert.False(user.IsAdmin);

            Assert.True(AdminUsersClient.Delete(_hub.Hub, _hub.AdminToken, user.Id).Ok);
            Assert.DoesNotContain(AdminUsersClient.List(_hub.Hub, _hub.AdminToken).Users, u => u.Email == email);
            // Deleting the user also ends the session, so the old token gets 401.
            Assert.Equal(401, MeClient.GetProfile(_hub.Hub, token).Status);
        }
    }
}
