/*
 * Checks user reports against the shared hub: sending with a screenshot, a note that is too short,
 * the once-per-version broken alert, and the admin's ticket flow with unread marks, replies,
 * edits, status and deletion. Send fills in the same game, version, language and state for every
 * report, so tests differ only in the token, the note and the screenshot.
 */
using System.Linq;
using GarsaZo.Core.Http;
using Xunit;

namespace GarsaZo.Tests.Hub
{
    [Collection("hub")]
    public class ReportHubTests
    {
        /// <summary>
        /// Fixed bytes sent as the screenshot and expected back unchanged.
        /// </summary>
        private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 9, 8, 7, 6 };
        private readonly HubFixture _hub;

        public ReportHubTests(HubFixture hub)
        {
            _hub = hub;
        }

        private ReportMutateResult Send(string token, string note, byte[] shot)
        {
            return ReportsClient.Submit(_hub.Hub, token, "aniimo", "Aniimo", note, "error", "1.2.0", "IT",
                "installata", "io", shot, "appunti.png");
        }

        [Fact]
        public void ReportWithScreenshotShowsInMyReports()
        {
            string token = _hub.NewUserToken("Segnala");
            ReportMutateResult sent = Send(token, "Il menu opzioni è in inglese.", Png);
            Assert.True(sent.Ok, sent.Error);
            Assert.True(sent.Id > 0);

            ReportItem mine = ReportsClient.ListMine(_hub.Hub, token).Items.Single();
            Assert.Equal(sent.Id, mine.Id);
            Assert.Equal("Il menu opzioni è in inglese.", mine.Note);
            Assert.Equal("1.2.0", mine.PatchVersion);
            Assert.True(mine.HasScreenshot);
            // The screenshot comes back byte for byte for the user who sent it.
            Assert.Equal(Png, ReportsClient.GetScreenshot(_hub.Hub, token, sent.Id, false));
        }

        [Fact]
        public void TooShortNoteIsRefusedBeforeSending()
        {
            string token = _hub.NewUserToken("Breve");
            // The note trims down to five letters, and that is refused.
            ReportMutateResult r = Send(token, "  corto  ", null);
            Assert.False(r.Ok);
            Assert.Equal(400, r.Status);
            // Nothing was stored for the refused report.
            Assert.Empty(ReportsClient.ListMine(_hub.Hub, token).Items);
        }

        [Fact]
        public void BrokenAlertOncePerVersionThen409()
        {
            string token = _hub.NewUserToken("Rotta");
            ReportMutateResult first = ReportsClient.SubmitBrokenJson(_hub.Hub, token, "aniimo",
                "La traduzione di Aniimo non funziona (patch 1.2.0).", "1.2.0", "IT", "installata", "io");
            Assert.True(first.Ok, first.Error);

            // A second broken alert for the same game and version is refused with 409, even with
            // an empty note.
            ReportMutateResult again = ReportsClient.SubmitBrokenJson(_hub.Hub, token, "aniimo", "", "1.2.0", "IT", "installata", "io");
            Assert.Equal(409, again.Status);
            Assert.Contains("già segnalato", again.Error);
            // Only the first alert is stored, and its type is broken, not error.
            Assert.Equal("broken", ReportsClient.ListMine(_hub.Hub, token).Items.Single().Type);
        }

        [Fact]
        public void AdminQueueUnreadReplyEditStatusDelete()
        {
            string admin = _hub.AdminToken;
            string user = _hub.NewUserToken("Ticket");
            int id = Send(user, "La scheda crediti è tagliata.", null).Id;
            // The user's follow-up message is what leaves the ticket unread for the admin.
            Assert.True(ReportsClient.PostMessage(_hub.Hub, user, id, "Succede anche nel menu.", false).Ok);

            ReportsListResult queue = ReportsClient.ListAdmin(_hub.Hub, admin);
            Assert.True(queue.Items.Single(i => i.Id == id).Unread);
            int unread = ReportsClient.UnreadCount(_hub.Hub, admin);
            // The unread total in the queue and the separate unread count must agree.
            Assert.Equal(queue.Unread, unread);

            // Opening the ticket marks it read.
            Assert.True(ReportsClient.GetDetail(_hub.Hub, admin, id, true).Ok);
            // Opening the detail with true marks exactly this one ticket read, so the count drops
            // by one.
            Assert.Equal(unread - 1, ReportsClient.UnreadCount(_hub.Hub, admin));

            ReportDetailResult reply = ReportsClient.PostMessage(_hub.Hub, admin, id, "Grazie, ci guardiamo.", true);
            // Messages come back in order: the user's first, then the admin's reply.
            Assert.Equal(new[] { false, true }, reply.Messages.Select(m => m.IsAdmin).ToArray());
            // An admin reply makes the ticket unread for its user.
            Assert.True(ReportsClient.ListMine(_hub.Hub, user).Items.Single().Unread);

            // Messages[1] is the admin reply, so its id is the one edited.
            ReportDetailResult edited = ReportsClient.PatchMessage(_hub.Hub, admin, id, reply.Messages[1].Id, "Grazie, sistemato.");
            Assert.Equal("Grazie, sistemato.", edited.Messages[1].Body);

            Assert.True(ReportsClient.SetStatus(_hub.Hub, admin, id, "done").Ok);
            Assert.Equal("done", ReportsClient.ListMine(_hub.Hub, user).Items.Single().Status);
            // A report closed as done counts once in the user's profile.
            Assert.Equal(1, MeClient.GetProfile(_hub.Hub, user).Stats.Sistemate);

            Assert.True(ReportsClient.Delete(_hub.Hub, admin, id).Ok);
            Assert.DoesNotContain(ReportsClient.ListAdmin(_hub.Hub, admin).Items, i => i.Id == id);
        }
    }
}
