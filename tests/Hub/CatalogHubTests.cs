/*
 * Checks the catalog path from the hub to the launcher: the files the hub serves, the admin flag
 * that hides a game, and the fallback order when the live catalog cannot be read. WriteCatalog
 * puts a catalog and one package into the fixture's data folder before each test, since tests in
 * the "hub" collection share the fixture and may find it changed.
 */
using System.IO;
using System.Linq;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Tests.Catalog;
using Xunit;

namespace GarsaZo.Tests.Hub
{
    [Collection("hub")]
    public class CatalogHubTests
    {
        private readonly HubFixture _hub;

        public CatalogHubTests(HubFixture hub)
        {
            _hub = hub;
        }

        private void WriteCatalog()
        {
            File.WriteAllBytes(Path.Combine(_hub.DataDir, "aniimo-it-1.2.0.zip"), new byte[] { 1, 2, 3 });
            // The catalog names its own hub address; the tests expect the loaded catalog to carry
            // the live hub address instead.
            File.WriteAllText(Path.Combine(_hub.DataDir, "catalogo.json"),
                "{\"hub\":\"https://hub.example\",\"giochi\":["
                + "{\"id\":\"aniimo\",\"nome\":\"Aniimo\",\"lingue\":[{\"codice\":\"IT\",\"versione\":\"1.2.0\","
                + "\"url\":\"https://cdn.example/aniimo-it-1.2.0.zip\",\"createdAt\":\"2026-01-31T10:00:00Z\"}]},"
                + "{\"id\":\"farever\",\"nome\":\"Farever\",\"pubblico\":true}]}");
        }

        [Fact]
        public void HiddenGameLeavesTheCatalogOfNonAdmins()
        {
            WriteCatalog();
            string api = CatalogLiveService.CatalogApiFromHub(_hub.Hub);
            // Hiding the game changes state shared by every test in the collection, so the finally
            // block below makes it public again.
            Assert.True(AdminGamesClient.SetPublic(_hub.Hub, _hub.AdminToken, "farever", false).Ok);
            try
            {
                Assert.False(AdminGamesClient.List(_hub.Hub, _hub.AdminToken).Games.Single(g => g.Id == "farever").Pubblico);
                CatalogDocument doc = CatalogLiveService.LoadBest(null, api, true);
                Assert.Equal(_hub.Hub, doc.Hub);
                // A non-admin sees only aniimo; with the flag for admins both games stay.
                Assert.Equal(new[] { "aniimo" }, CatalogVisibility.FilterForUser(doc.Giochi, false).Select(g => g.Id));
                Assert.Equal(2, CatalogVisibility.FilterForUser(doc.Giochi, true).Length);
            }
            finally
            {
                AdminGamesClient.SetPublic(_hub.Hub, _hub.AdminToken, "farever", true);
            }
            // After it is made public again, non-admins see both games once more.
            Assert.Equal(2, CatalogVisibility.FilterForUser(CatalogLiveService.LoadBest(null, api, true).Giochi, false).Length);
        }

        [Fact]
        public void CatalogComesFromTheHubThenTheCacheThenTheSealedFile()
        {
            WriteCatalog();
            // Deleting the cache first means the live load below is what writes it.
            if (File.Exists(LauncherPaths.CatalogCache)) File.Delete(LauncherPaths.CatalogCache);
            string dir = TestDirs.New();
            string sealedCat = Path.Combine(dir, "catalogo.json");
            File.WriteAllText(sealedCat, "{\"giochi\":[{\"id\":\"sigillato\"}]}");
            // This first load reads the live hub and leaves its answer in
            // LauncherPaths.CatalogCache.
            CatalogLiveService.LoadBest(sealedCat, CatalogLiveService.CatalogApiFromHub(_hub.Hub), true);
            // The hub serves nothing at this address: the copy cached from its last answer comes
            // first, then the sealed file.
            string unserved = LauncherHttpClient.CombineUrl(_hub.Hub, "/api/v1/assente");
            Assert.Equal(_hub.Hub, CatalogLiveService.LoadBest(sealedCat, unserved, true).Hub);
            File.Delete(LauncherPaths.CatalogCache);
            // With no cache left, the sealed file is used.
            Assert.Equal("sigillato", CatalogLiveService.LoadBest(sealedCat, unserved, true).Giochi[0].Id);
            // With no cache and no sealed file, the result is null and not an empty catalog.
            Assert.Null(CatalogLiveService.LoadBest(Path.Combine(dir, "assente.json"), unserved, true));
        }
    }
}
