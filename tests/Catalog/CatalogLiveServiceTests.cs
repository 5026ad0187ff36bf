using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class CatalogLiveServiceTests
    {
        [Fact]
        public void CatalogComesFromTheHubThenTheCacheThenTheSealedFile()
        {
            if (File.Exists(LauncherPaths.CatalogCache)) File.Delete(LauncherPaths.CatalogCache);
            string dir = TestDirs.New();
            string sealedCat = Path.Combine(dir, "catalogo.json");
            File.WriteAllText(sealedCat, "{\"giochi\":[{\"id\":\"sigillato\"}]}");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string api = CatalogLiveService.CatalogApiFromHub("http://127.0.0.1:" + port + "/");
            string askedPath = null;
            using (HttpListener hub = new HttpListener())
            {
                hub.Prefixes.Add("http://127.0.0.1:" + port + "/");
                hub.Start();
                Task serve = Task.Run(delegate
                {
                    HttpListenerContext ctx = hub.GetContext();
                    askedPath = ctx.Request.Url.AbsolutePath;
                    byte[] body = Encoding.UTF8.GetBytes("{\"giochi\":[{\"id\":\"dalhub\"}]}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                });
                Assert.Equal("dalhub", CatalogLiveService.LoadBest(sealedCat, api, true).Giochi[0].Id);
                serve.Wait();
            }
            Assert.Equal("/api/v1/catalog", askedPath);
            // The hub is gone: the copy cached from its answer comes first, then the sealed file.
            Assert.Equal("dalhub", CatalogLiveService.LoadBest(sealedCat, api, true).Giochi[0].Id);
            File.Delete(LauncherPaths.CatalogCache);
            Assert.Equal("sigillato", CatalogLiveService.LoadBest(sealedCat, api, true).Giochi[0].Id);
            Assert.Null(CatalogLiveService.LoadBest(Path.Combine(dir, "assente.json"), api, true));
        }

        [Fact]
        public void LauncherUpdateIsOfferedOnlyForANewerCatalogVersion()
        {
            string dir = TestDirs.New();
            File.Copy(typeof(CatalogLiveService).Assembly.Location, Path.Combine(dir, "GarsaZo.App.exe"));
            string local = CatalogLiveService.LocalLauncherVersion(dir);
            Assert.Equal(typeof(CatalogLiveService).Assembly.GetName().Version.ToString(), local);
            Assert.True(CatalogLiveService.LauncherUpdateAvailable(local, "99.0"));
            Assert.False(CatalogLiveService.LauncherUpdateAvailable(local, local));
            Assert.False(CatalogLiveService.LauncherUpdateAvailable(local, ""));
        }
    }

    internal static class TestDirs
    {
        public static string New()
        {
            string dir = Path.Combine(Path.GetTempPath(), "garsazo-catalog-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
