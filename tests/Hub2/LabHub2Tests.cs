/*
 * Exercises the hub's Lab and release-credits features end to end, through the library clients and
 * against the shared hub fixture. Hub2Steps holds the steps more than one test needs.
 * AcceptedCorrection opens a Lab string from a package entry, proposes a text and casts enough
 * votes to accept it, using a jury of voter tokens built once and reused by every later call. Most
 * tests make their own game id with NewGame, so records left in the shared hub by other tests
 * never match their lists. The overlay test instead writes a package zip and a catalog into the
 * hub's data folder and publishes them, then checks that an accepted correction is merged into the
 * downloaded data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.Lab;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Hub2
{
    /// <summary>Steps the part-2 hub tests share, done through the library clients.</summary>
    internal static class Hub2Steps
    {
        /// <summary>
        /// Voter tokens are created on the first AcceptedCorrection call and kept for the life of
        /// the test process, so every accepted correction is voted by the same
        /// ApiPaths.LabVoteThreshold users instead of a new jury each time.
        /// </summary>
        private static string[] _voters;

        /// <summary>Sends a report on the game as the App does; returns the user's nickname.</summary>
        public static string Report(HubFixture hub, string token, string gameId)
        {
            // The nickname is read from the caller's own profile, so the report carries the name
            // the hub holds for that token, and the same value is handed back to the caller.
            string nick = MeClient.GetProfile(hub.Hub, token).Nickname;
            Assert.True(ReportsClient.Submit(hub.Hub, token, gameId, gameId, "Sottotitoli sfasati.", "error", "1.2.0", "IT",
                "installata", nick, null, null).Ok);
            return nick;
        }

        /// <summary>Opens the package entry in the Lab, proposes textIt as author and has it voted to acceptance.</summary>
        public static int AcceptedCorrection(HubFixture hub, string author, string gameId, string source, string textIt)
        {
            // The Lab string key is gameId + "|" + source, e.g. "aniimo|Sword ab12cd", the same
            // shape the tests below pass to FromPatch for their own strings.
            LabMutateResult opened = LabClient.FromPatch(hub.Hub, author, gameId, source, gameId + "|" + source, "altro");
            LabMutateResult proposal = LabClient.SendProposal(hub.Hub, author, opened.Id.ToString(), textIt, "");
            // Passing proposal.Error as the message makes a refused proposal show the hub's reason
            // in the test output.
            Assert.True(proposal.Ok, proposal.Error);
            // Exactly LabVoteThreshold distinct voters are made, so each proposal receives as many
            // votes as the threshold, and the author's token is never used to vote.
            if (_voters == null)
                _voters = Enumerable.Range(0, ApiPaths.LabVoteThreshold).Select(i => hub.NewUserToken("Giuria")).ToArray();
            foreach (string voter in _voters)
                Assert.True(LabClient.ToggleVote(hub.Hub, voter, proposal.Id.ToString()).Voted);
            // The Lab string's id is returned, not the proposal's, because callers pass it to
            // ListProposals by string.
            return opened.Id;
        }
    }

    /// <summary>
    /// Tests in the "hub" collection share one HubFixture instance, and xUnit never runs them in
    /// parallel with each other.
    /// </summary>
    [Collection("hub")]
    public class LabHub2Tests
    {
        private readonly HubFixture _hub;

        public LabHub2Tests(HubFixture hub)
        {
            _hub = hub;
        }

        private static string NewGame()
        {
            // Six hex characters of a new GUID give ids such as "labab12cd", which keeps each
            // test's strings, proposals and credits apart in the shared hub.
            return "lab" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        [Fact]
        public void StringsProposalsVotesAndComments()
        {
            string game = NewGame();
            string author = _hub.NewUserToken("Proponente");
            string voter = _hub.NewUserToken("Votante");
            LabMutateResult opened = LabClient.FromPatch(_hub.Hub, author, game, "Open the gate", game + "|Open the gate", "ui");
            Assert.True(opened.Ok, opened.Error);
            string stringId = opened.Id.ToString();
            string proposalId = LabClient.SendProposal(_hub.Hub, author, stringId, "Apri il cancello", "più naturale").Id.ToString();
            // The fresh game has exactly one string, and the proposal just sent is counted on it.
            Assert.Equal(1, LabClient.ListStrings(_hub.Hub, game).Items.Single().Proposals);

            // The vote is cast by a user other than the author. The first toggle turns the vote
            // on, so Votes is 1.
            LabMutateResult vote = LabClient.ToggleVote(_hub.Hub, voter, proposalId);
            Assert.True(vote.Voted);
            Assert.Equal(1, vote.Votes);
            // Listing with the voter's token makes Voted and Mine relative to that user: the voter
            // voted for it, but the author wrote it.
            LabProposalItem seen = LabClient.ListProposals(_hub.Hub, stringId, voter).Items.Single();
            Assert.True(seen.Voted);
            Assert.False(seen.Mine);
            Assert.Equal("pending", seen.Status);
            // No proposal has been accepted yet, so the string's current Italian text is still
            // empty.
            Assert.Equal("", LabClient.ListProposals(_hub.Hub, stringId, voter).CurrentItalian);

            Assert.True(LabClient.SendComment(_hub.Hub, voter, proposalId, "Mi piace").Ok);
            LabCommentItem comment = LabClient.ListComments(_hub.Hub, proposalId, voter).Items.Single();
            // Mine is true because the comments are listed with the same token that wrote the
            // comment.
            Assert.True(comment.Mine);
            Assert.Equal("Mi piace", comment.Body);
        }

        [Fact]
        public void AGuardianHighlightsAProposalOfTheirGameAndAPlainUserIsRefused()
        {
            string game = NewGame();
            string author = _hub.NewUserToken("Autore");
            string guardian = _hub.NewUserToken("Guardiano");
            string stringId = LabClient.FromPatch(_hub.Hub, author, game, "Inventory", game + "|Inventory", "ui").Id.ToString();
            int proposal = LabClient.SendProposal(_hub.Hub, author, stringId, "Inventario", "").Id;
            // The admin token assigns the guardian to this game by user id, read from the
            // guardian's own community profile.
            GuardianClient.Assign(_hub.Hub, _hub.AdminToken, game, CommunityClient.GetMe(_hub.Hub, guardian).Profile.UserId);

            // The proposal's author is not a guardian of the game and gets HTTP 403.
            Assert.Equal(403, GuardianClient.Highlight(_hub.Hub, author, proposal, true).Status);
            Assert.True(GuardianClient.Highlight(_hub.Hub, guardian, proposal, true).Ok);
            // Listing with a null token still shows the highlight, so it is visible without
            // signing in.
            Assert.True(LabClient.ListProposals(_hub.Hub, stringId, null).Items.Single().Highlighted);
        }

        [Fact]
        public void AnAcceptedCorrectionReachesThePublishedPackageThroughTheOverlay()
        {
            // The random suffix makes the source string unique, so its Lab string does not collide
            // with other strings of the fixed "aniimo" game in the shared hub.
            string source = "Sword " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (MemoryStream zip = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive finishes the zip without closing
                // the MemoryStream that ToArray reads afterwards. UTF8Encoding(false) writes no
                // byte-order mark, so the JSON starts with '{'.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (StreamWriter w = new StreamWriter(archive.CreateEntry("data/en_it_cache.json").Open(), new UTF8Encoding(false)))
                    w.Write("{\"" + source + "\":\"Spadda\",\"Shield\":\"Scudo\"}");
                File.WriteAllBytes(Path.Combine(_hub.DataDir, "aniimo-it-lab.zip"), zip.ToArray());
            }
            // The version is "lab-" plus the suffix, since "Sword " is six characters long: "Sword
            // ab12cd" gives "lab-ab12cd". Each run therefore publishes a version the launcher has
            // not seen before.
            File.WriteAllText(Path.Combine(_hub.DataDir, "catalogo.json"),
                "{\"giochi\":[{\"id\":\"aniimo\",\"nome\":\"Aniimo\",\"lingue\":[{\"codice\":\"IT\",\"versione\":\"lab-" + source.Substring(6)
                + "\",\"url\":\"https://cdn.example/aniimo-it-lab.zip\"}]}]}");
            // The catalog is loaded live from the hub's catalog API, as the launcher does, not
            // parsed from the file just written.
            CatalogGame game = CatalogLiveService.LoadBest(null, CatalogLiveService.CatalogApiFromHub(_hub.Hub), true)
                .Giochi.Single(g => g.Id == "aniimo");
            // Publishing must succeed first, because its FileDati is the data file that the
            // overlay later rewrites in place.
            LabPatchEnsureResult published = LabPatchService.EnsurePublished("aniimo", game, _hub.Hub, null);
            Assert.True(published.Ok, published.Messaggio);

            int stringId = Hub2Steps.AcceptedCorrection(_hub, _hub.NewUserToken("Correttore"), "aniimo", source, "Spada");
            // Acceptance makes "Spada" the string's current Italian text before the overlay is
            // fetched.
            Assert.Equal("Spada", LabClient.ListProposals(_hub.Hub, stringId.ToString(), null).CurrentItalian);
            LabPatchService.DownloadAndApplyOverlay(_hub.Hub, "aniimo", published.FileDati);
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(published.FileDati));
            Assert.Equal("Spada", data[source]);
            // The uncorrected "Shield" entry keeps its packaged value, so the overlay changes only
            // the accepted string.
            Assert.Equal("Scudo", data["Shield"]);
        }

        [Fact]
        public void ReleaseCreditsNameTranslatorsAndTesters()
        {
            string game = NewGame();
            string tester = _hub.NewUserToken("Collaudo");
            // One accepted correction by a translator and one WORKS result from a beta tester make
            // the two contributors that the 1.0.0 credits must name.
            Hub2Steps.AcceptedCorrection(_hub, _hub.NewUserToken("Traduttore"), game, "Credits", "Riconoscimenti");
            int beta = BetaClient.CreateAdmin(_hub.Hub, _hub.AdminToken, game, "Beta crediti", "1.0.0", "", "OPEN").Session.Id;
            BetaClient.Join(_hub.Hub, tester, beta);
            BetaClient.SubmitResult(_hub.Hub, tester, beta, "WORKS", "", "", "1.4.0");

            ReleaseCreditsResult credits = ReleaseCreditsClient.Get(_hub.Hub, game, "1.0.0");
            Assert.True(credits.Ok, credits.Error);
            Assert.Equal(2, credits.Credits.ContributorCount);
            Assert.Equal(1, credits.Credits.CorrectionCount);
            // Roles are sorted, so the check does not depend on the order in which the hub returns
            // contributors.
            Assert.Equal(new[] { "beta test", "traduzione" }, credits.Credits.Contributors.Select(c => c.Role).OrderBy(r => r));
        }
    }
}
