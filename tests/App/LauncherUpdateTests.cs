using System;
using System.IO;
using System.Text;
using GarsaZo.App;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.App
{
    [Collection("hub")]
    public class LauncherUpdateTests
    {
        private const string Pacchetto = "GarsaZo-2.0.0.zip";
        private readonly HubFixture _hub;

        public LauncherUpdateTests(HubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>The hub publishes launcher 2.0.0; it signs the entry and its v2 manifest.</summary>
        private byte[] Pubblica()
        {
            byte[] bytes = Encoding.UTF8.GetBytes("launcher 2.0.0");
            File.WriteAllBytes(Path.Combine(_hub.DataDir, Pacchetto), bytes);
            File.WriteAllText(Path.Combine(_hub.DataDir, "catalogo.json"),
                "{\"giochi\":[],\"launcher\":{\"versione\":\"2.0.0\",\"url\":\"" + Pacchetto + "\"}}");
            return bytes;
        }

        [Fact]
        public void UpdateDownloadsTheSignedLauncherPackage()
        {
            byte[] bytes = Pubblica();
            string zip = UpdateUiActions.ScaricaPacchetto(_hub.Hub, null, null);
            Assert.Equal(bytes, File.ReadAllBytes(zip));
        }

        [Fact]
        public void UpdateRefusesAPackageWhoseSha256Differs()
        {
            Pubblica();
            CatalogDocument doc = CatalogDocumentLoader.Parse(
                LauncherHttpClient.SendJson("GET", _hub.Hub + "/api/v1/catalog", null, null, 25).BodyText);
            // The file changes after the catalog signed its SHA-256. The hub serves no manifest
            // under this address, so the catalog's launcher fields are used, and their signature
            // still verifies.
            File.WriteAllText(Path.Combine(_hub.DataDir, Pacchetto), "launcher alterato");
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(
                () => UpdateUiActions.ScaricaPacchetto(_hub.Hub + "/assente", doc, null));
            Assert.Contains("non corrisponde", ex.Message);
            Assert.False(File.Exists(Path.Combine(LauncherPaths.CacheDir, "launcher", "GarsaZo-update.zip")));
        }
    }
}
