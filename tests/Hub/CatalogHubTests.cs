using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.Security;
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

        private void WriteCatalog(byte[] package)
        {
            File.WriteAllBytes(Path.Combine(_hub.DataDir, "aniimo-it-1.2.0.zip"), package);
            File.WriteAllText(Path.Combine(_hub.DataDir, "catalogo.json"),
                "{\"hub\":\"https://hub.example\",\"giochi\":["
                + "{\"id\":\"aniimo\",\"nome\":\"Aniimo\",\"lingue\":[{\"codice\":\"IT\",\"versione\":\"1.2.0\","
                + "\"url\":\"https://cdn.example/aniimo-it-1.2.0.zip\",\"createdAt\":\"2026-01-31T10:00:00Z\"}]},"
                + "{\"id\":\"farever\",\"nome\":\"Farever\",\"pubblico\":true}]}");
        }

        [Fact]
        public void HiddenGameLeavesTheCatalogOfNonAdmins()
        {
            WriteCatalog(new byte[] { 1, 2, 3 });
            string api = CatalogLiveService.CatalogApiFromHub(_hub.Hub);
            string user = _hub.NewUserToken("Vede");
            Assert.Equal(403, AdminGamesClient.SetPublic(_hub.Hub, user, "farever", false).Status);

            Assert.True(AdminGamesClient.SetPublic(_hub.Hub, _hub.AdminToken, "farever", false).Ok);
            try
            {
                Assert.False(AdminGamesClient.List(_hub.Hub, _hub.AdminToken).Games.Single(g => g.Id == "farever").Pubblico);
                CatalogDocument doc = CatalogLiveService.LoadBest(null, api, true);
                Assert.Equal(_hub.Hub, doc.Hub);
                Assert.Equal(new[] { "aniimo" }, CatalogVisibility.FilterForUser(doc.Giochi, false).Select(g => g.Id));
                Assert.Equal(2, CatalogVisibility.FilterForUser(doc.Giochi, true).Length);
            }
            finally
            {
                AdminGamesClient.SetPublic(_hub.Hub, _hub.AdminToken, "farever", true);
            }
            Assert.Equal(2, CatalogVisibility.FilterForUser(CatalogLiveService.LoadBest(null, api, true).Giochi, false).Length);
        }

        [Fact]
        public void SignedReleaseVerifiesAndATamperedOneIsRefused()
        {
            byte[] package = { 0x50, 0x4B, 3, 4, 42, 42, 42 };
            WriteCatalog(package);
            string sha;
            using (SHA256 h = SHA256.Create()) sha = HexCodec.BytesToHex(h.ComputeHash(package));

            SignedManifestApiResult latest = SignedManifestApi.FetchGameLatest(_hub.Hub, "Aniimo");
            Assert.Equal(HubFixture.KeyId, latest.Info.KeyId);
            Assert.Equal(sha, latest.Info.Sha256);
            Assert.Equal(package.Length, latest.Info.SizeBytes);
            SignedManifestApi.RequireValid(latest);
            Assert.Equal(package, LauncherHttpClient.GetBytes(latest.Info.DownloadUrl, null, 40));

            // The catalog entry is signed too, checked as the installer checks it.
            CatalogLingua it = CatalogLiveService.LoadBest(null, CatalogLiveService.CatalogApiFromHub(_hub.Hub), true)
                .Giochi.Single(g => g.Id == "aniimo").Lingue[0];
            Assert.Equal(latest.Info.DownloadUrl, it.Url);
            SignedReleaseVerifier.RequireValidIfSigned(new SignedReleaseInfo
            {
                Type = "game-release", GameId = "aniimo", Version = it.Versione, SizeBytes = it.SizeBytes,
                Sha256 = it.Sha256, DownloadUrl = it.Url, CreatedAt = it.CreatedAt, KeyId = it.KeyId, Signature = it.Signature
            });

            SignedManifestApiResult tampered = SignedManifestApi.Parse(latest.RawJson.Replace("\"1.2.0\"", "\"1.2.1\""));
            Assert.Throws<InvalidOperationException>(() => SignedManifestApi.RequireValid(tampered));
        }
    }
}
