/*
 * Checks that the Lab, given a catalog entry still naming release 1.0, installs the newer 2.0
 * release named by the hub's signed manifest and indexes that release's strings. The shared hub
 * fixture serves both packages.
 */
using System.IO;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Lab;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Patching
{
    /// <summary>
    /// Tests in the same xUnit collection share one HubFixture and never run in parallel with each
    /// other.
    /// </summary>
    [Collection("hub")]
    public class LabPublishedPackageTests
    {
        private readonly HubFixture _hub;

        public LabPublishedPackageTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void LabTakesTheSignedLatestReleaseAndSearchesItsStrings()
        {
            // Another test may have left a package of the same version in the Lab's cache.
            string cache = Path.Combine(LabPatchService.CacheRoot, "dimraeth");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            GameKit.Package(_hub, "dimraeth-it-1.zip", "stringhe.json", "[{\"en\":\"Shield\",\"it\":\"Scudo\",\"k\":\"item.shield\",\"c\":\"oggetti\"}]");
            CatalogGame game = GameKit.Publish(_hub, Dimraeth("1.0", "dimraeth-it-1.zip"));
            // The hub publishes 2.0 after the launcher read its catalog: only the signed manifest names it.
            GameKit.Package(_hub, "dimraeth-it-2.zip", "testi/stringhe.json", "[{\"en\":\"Iron sword\",\"it\":\"Spada di ferro\",\"k\":\"item.sword\",\"c\":\"oggetti\"}]");
            GameKit.Publish(_hub, Dimraeth("2.0", "dimraeth-it-2.zip"));

            // The game entry passed here is the stale 1.0 one from the earlier publish.
            LabPatchEnsureResult r = LabPatchService.EnsurePublished("dimraeth", game, _hub.Hub, null);

            Assert.True(r.Ok, r.Messaggio);
            Assert.Equal("2.0", r.Versione);
            // In release 2.0 the strings file sits under a subfolder, so this match comes only
            // from the newer package.
            Assert.Equal("Spada di ferro", Assert.Single(LabPatchService.Search("dimraeth", "spada", 0, 50).Voci).TextIt);
        }

        private static object Dimraeth(string versione, string url)
        {
            // Builds the catalog entry with a single IT language pointing at the package file.
            return new { id = "dimraeth", nome = "Dimraeth", lingue = new[] { new { codice = "IT", versione = versione, url = url } } };
        }
    }
}
