/*
 * Checks Lab glossary proposals and the request roadmap against the shared hub. Each glossary test
 * uses its own random game id, so the counts it reads come only from its own proposals.
 */
using System;
using System.Linq;
using GarsaZo.Core.Http;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Hub2
{
    [Collection("hub")]
    public class GlossaryRoadmapHub2Tests
    {
        private readonly HubFixture _hub;

        public GlossaryRoadmapHub2Tests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void OnlyAnApprovedTermJoinsTheGameGlossary()
        {
            string game = "glossa" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string user = _hub.NewUserToken("Lessico");
            int good = LabClient.ProposeGlossary(_hub.Hub, user, game, "Stamina", "Vigore", "barra verde").Id;
            // Both proposals translate the same source term, so the review decides which one
            // stays.
            int bad = LabClient.ProposeGlossary(_hub.Hub, user, game, "Stamina", "Stamina", "").Id;
            Assert.Equal(2, LabClient.ListGlossaryProposalsAdmin(_hub.Hub, _hub.AdminToken, "PROPOSED").Count(p => p.GameId == game));

            Assert.True(LabClient.ReviewGlossary(_hub.Hub, _hub.AdminToken, good, true, "").Ok);
            Assert.True(LabClient.ReviewGlossary(_hub.Hub, _hub.AdminToken, bad, false, "").Ok);
            // After review, neither proposal is waiting any longer.
            Assert.DoesNotContain(LabClient.ListGlossaryProposalsAdmin(_hub.Hub, _hub.AdminToken, "PROPOSED"), p => p.GameId == game);
            // Only the approved proposal joins the glossary, keeping its term and notes.
            GlossaryEntryItem entry = LabClient.ListGlossary(_hub.Hub, game).Entries.Single();
            Assert.Equal("Vigore", entry.ItalianTerm);
            Assert.Equal("barra verde", entry.Notes);
        }

        [Fact]
        public void RoadmapListsRequestsAndTheAdminMovesOne()
        {
            string token = _hub.NewUserToken("Percorso");
            int id = RequestsClient.Create(_hub.Hub, token, "Roadmap " + Guid.NewGuid().ToString("N").Substring(0, 8), "").Id;
            RoadmapListResult list = RoadmapClient.List(_hub.Hub);
            // A new request starts at the REQUESTED stage.
            Assert.Equal("REQUESTED", list.Items.Single(i => i.Id == id).Stage);
            Assert.Contains(list.Stages, s => s.Code == "RELEASED");

            // The stage is sent in lowercase and reads back uppercase.
            Assert.True(RoadmapClient.Patch(_hub.Hub, _hub.AdminToken, id, "approved", "Testi estratti", "aniimo").Ok);
            RoadmapItem item = RoadmapClient.List(_hub.Hub).Items.Single(i => i.Id == id);
            Assert.Equal("APPROVED", item.Stage);
            Assert.Equal("Testi estratti", item.StatusReason);
            Assert.Equal("aniimo", item.LinkedGameId);
        }
    }
}
