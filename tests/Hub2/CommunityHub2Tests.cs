/*
 * Checks the community dashboard, activity feed, missions, game follows and public profiles
 * against the shared hub. Most tests start with Hub2Steps.Report, which sends one report and
 * returns the nickname used; later checks count on the points and missions that this one report
 * gives. Mission reads the whole dashboard each time it is called, so it always returns the
 * current state.
 */
using System.Linq;
using GarsaZo.Core.Http;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Hub2
{
    [Collection("hub")]
    public class CommunityHub2Tests
    {
        private readonly HubFixture _hub;

        public CommunityHub2Tests(HubFixture hub)
        {
            _hub = hub;
        }

        private CommunityMissionItem Mission(string token, string kind)
        {
            return CommunityEngagementClient.GetDashboard(_hub.Hub, token).Dashboard.Missions.Single(m => m.Kind == kind);
        }

        [Fact]
        public void DashboardAndFeedShowWhatTheUserDid()
        {
            string token = _hub.NewUserToken("Bacheca");
            string nick = Hub2Steps.Report(_hub, token, "aniimo");

            CommunityDashboardResult dash = CommunityEngagementClient.GetDashboard(_hub.Hub, token);
            Assert.True(dash.Ok, dash.Error);
            Assert.Equal(nick, dash.Dashboard.Profile.Nickname);
            // One report is worth five points.
            Assert.Equal(5, dash.Dashboard.Profile.Points);
            Assert.NotNull(dash.Dashboard.HomeNeeds.PrimaryCta);
            // The quest to claim leads the quick actions; unfinished missions follow, Lab work opening the Lab.
            Assert.Equal("claim", dash.Dashboard.CallsToAction.First().Code);
            // The vote action opens the Lab, not a hub page.
            Assert.Equal("lab", dash.Dashboard.CallsToAction.Single(c => c.Code == "vote").Href);
            Assert.True(dash.Dashboard.Missions.Single(m => m.Kind == "REPORTING").CanClaim);
            // The user has not voted yet, so the voting mission is still in progress.
            Assert.Equal("IN_PROGRESS", dash.Dashboard.Missions.Single(m => m.Kind == "VOTING").Status);

            // The feed is shared, so the user's entry is found by nickname among the last 20
            // items.
            CommunityActivityItem seen = CommunityEngagementClient.ListActivity(_hub.Hub, 20).Items.First(a => a.ActorNickname == nick);
            Assert.Equal("REPORT_SENT", seen.Kind);
            Assert.Equal("aniimo", seen.GameId);
        }

        [Fact]
        public void ACompletedMissionIsClaimedOnceAndAnIncompleteOneIsRefused()
        {
            string token = _hub.NewUserToken("Quest");
            Hub2Steps.Report(_hub, token, "aniimo");
            CommunityMissionItem reporting = Mission(token, "REPORTING");

            // Claiming the voting mission, which is not done yet, is refused.
            Assert.False(CommunityEngagementClient.ClaimMission(_hub.Hub, token, Mission(token, "VOTING").Id).Ok);
            CommunityClaimResult claim = CommunityEngagementClient.ClaimMission(_hub.Hub, token, reporting.Id);
            Assert.True(claim.Ok, claim.Error);
            // The points granted equal the reward the mission showed before the claim.
            Assert.Equal(reporting.RewardPoints, claim.Points);
            Assert.False(claim.AlreadyClaimed);
            // A second claim is not refused; it comes back marked as already claimed.
            Assert.True(CommunityEngagementClient.ClaimMission(_hub.Hub, token, reporting.Id).AlreadyClaimed);

            CommunityDashboard dash = CommunityEngagementClient.GetDashboard(_hub.Hub, token).Dashboard;
            Assert.Equal("CLAIMED", dash.Missions.Single(m => m.Id == reporting.Id).Status);
            Assert.Equal(reporting.RewardPoints, dash.WeekPointsClaimed);
            // The profile now holds the five points from the report plus the reward, which is
            // counted once.
            Assert.Equal(5 + reporting.RewardPoints, dash.Profile.Points);
        }

        [Fact]
        public void FollowAndUnfollowAGame()
        {
            string token = _hub.NewUserToken("Segue");
            Assert.True(CommunityEngagementClient.SetFollow(_hub.Hub, token, "farever", true));
            // Following adds the game id to the dashboard's follow list.
            Assert.Equal(new[] { "farever" }, CommunityEngagementClient.GetDashboard(_hub.Hub, token).Dashboard.Follows);
            Assert.True(CommunityEngagementClient.SetFollow(_hub.Hub, token, "farever", false));
            Assert.Empty(CommunityEngagementClient.GetDashboard(_hub.Hub, token).Dashboard.Follows);
        }

        [Fact]
        public void MyProfileIsTheOneOthersSeeByNickname()
        {
            string token = _hub.NewUserToken("Profilo");
            string nick = Hub2Steps.Report(_hub, token, "aniimo");

            CommunityProfile mine = CommunityClient.GetMe(_hub.Hub, token).Profile;
            // The lookup uses the uppercased nickname, so matching by nickname ignores case.
            CommunityProfileResult seen = CommunityClient.GetByNickname(_hub.Hub, nick.ToUpperInvariant());
            Assert.True(seen.Ok, seen.Error);
            Assert.Equal(mine.UserId, seen.Profile.UserId);
            Assert.Equal(nick, seen.Profile.Nickname);
            Assert.Equal(5, seen.Profile.Points);
        }
    }
}
