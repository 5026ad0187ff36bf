/*
 * Checks admin community events and beta sessions against the shared hub. An event counts accepted
 * Lab translations toward its goal and leaves the public list once it is cancelled; a beta session
 * is joined, gets one result per tester, and is then closed by the admin.
 */
using System;
using System.Linq;
using GarsaZo.Core.Http;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Hub2
{
    [Collection("hub")]
    public class EventBetaHub2Tests
    {
        private readonly HubFixture _hub;

        public EventBetaHub2Tests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void AdminEventCountsAcceptedTranslationsAndLeavesThePublicListWhenCancelled()
        {
            EventMutateResult created = EventClient.CreateAdmin(_hub.Hub, _hub.AdminToken, "Sprint di Aniimo", 10,
                "Obiettivo collettivo Aniimo: traduzioni accettate nel Lab.");
            Assert.True(created.Ok, created.Error);
            int id = created.Event.Id;
            string author = _hub.NewUserToken("Evento");
            // One accepted correction is the only contribution this event gets.
            Hub2Steps.AcceptedCorrection(_hub, author, "aniimo", "Event line " + Guid.NewGuid().ToString("N"), "Riga evento");

            CommunityEventItem ev = EventClient.List(_hub.Hub, author).Items.Single(e => e.Id == id);
            Assert.Equal("ACTIVE", ev.Status);
            Assert.Equal(1, ev.CurrentValue);
            Assert.Equal(1, ev.MyContributions);
            // One of a goal of 10 is 10 percent.
            Assert.Equal(10, ev.Percent);

            Assert.True(EventClient.PatchAdmin(_hub.Hub, _hub.AdminToken, id, "CANCELLED").Ok);
            Assert.DoesNotContain(EventClient.List(_hub.Hub, null).Items, e => e.Id == id);
            // A cancelled event is gone from the public list but the admin still sees it with its
            // status.
            Assert.Equal("CANCELLED", EventClient.ListAdmin(_hub.Hub, _hub.AdminToken).Items.Single(e => e.Id == id).Status);
        }

        [Fact]
        public void BetaIsJoinedTestedOnceAndClosedAndTheAdminReadsItsResults()
        {
            // The session is created already open, so a new user can join it at once.
            BetaMutateResult created = BetaClient.CreateAdmin(_hub.Hub, _hub.AdminToken, "aniimo", "Beta menu", "2.0.0", "", "OPEN");
            Assert.True(created.Ok, created.Error);
            int id = created.Session.Id;
            string tester = _hub.NewUserToken("Beta");
            Assert.True(BetaClient.List(_hub.Hub, tester).Items.Single(b => b.Id == id).CanJoin);

            Assert.True(BetaClient.Join(_hub.Hub, tester, id).Ok);
            BetaMutateResult result = BetaClient.SubmitResult(_hub.Hub, tester, id, "WORKS_WITH_ISSUES", "Menu tagliato", "", "1.4.0");
            Assert.True(result.Credited);
            // The first result is credited 15 points.
            Assert.Equal(15, result.Points);
            Assert.Equal("WORKS_WITH_ISSUES", result.Session.ResultOutcome);
            // A second result is not stored, and the notes of the first one remain.
            Assert.True(BetaClient.SubmitResult(_hub.Hub, tester, id, "BROKEN", "", "", "1.4.0").AlreadySubmitted);
            Assert.Equal("Menu tagliato", BetaClient.ListResultsAdmin(_hub.Hub, _hub.AdminToken, id).Single().Notes);

            Assert.True(BetaClient.PatchAdmin(_hub.Hub, _hub.AdminToken, id, "CLOSED").Ok);
            // Once closed, the session status reads back as CLOSED in the admin list.
            Assert.Equal("CLOSED", BetaClient.ListAdmin(_hub.Hub, _hub.AdminToken).Items.Single(b => b.Id == id).Status);
        }
    }
}
