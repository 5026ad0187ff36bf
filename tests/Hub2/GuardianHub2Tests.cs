/*
 * Checks game guardians against the shared hub: a user who reported on a new game becomes its only
 * candidate, is assigned and then revoked. The random game id means no other test's activity can
 * add candidates.
 */
using System;
using System.Linq;
using GarsaZo.Core.Http;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Hub2
{
    [Collection("hub")]
    public class GuardianHub2Tests
    {
        private readonly HubFixture _hub;

        public GuardianHub2Tests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void ACandidateFromActivityIsAssignedAndRevoked()
        {
            string game = "custodia" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string token = _hub.NewUserToken("Custode");
            Hub2Steps.Report(_hub, token, game);
            int userId = CommunityClient.GetMe(_hub.Hub, token).Profile.UserId;
            // The single report is enough to make this user the one candidate.
            Assert.Equal(userId, GuardianClient.ListCandidates(_hub.Hub, _hub.AdminToken, game).Items.Single().UserId);

            Assert.True(GuardianClient.Assign(_hub.Hub, _hub.AdminToken, game, userId).Ok);
            Assert.Equal(game, GuardianClient.ListMine(_hub.Hub, token).Items.Single().GameId);
            Assert.Contains(GuardianClient.ListAdmin(_hub.Hub, _hub.AdminToken).Items, g => g.UserId == userId && g.GameId == game);
            Assert.Equal(game, CommunityClient.GetMe(_hub.Hub, token).Profile.Guardianships.Single().GameId);
            // Once assigned, the user is no longer offered as a candidate.
            Assert.Empty(GuardianClient.ListCandidates(_hub.Hub, _hub.AdminToken, game).Items);

            Assert.True(GuardianClient.Revoke(_hub.Hub, _hub.AdminToken, game, userId).Ok);
            Assert.Empty(GuardianClient.ListMine(_hub.Hub, token).Items);
            // Revoking removes the guardianship from both the user's list and the game's list.
            Assert.Empty(GuardianClient.ListForGame(_hub.Hub, game).Items);
        }
    }
}
