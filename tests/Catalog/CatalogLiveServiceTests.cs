/*
 * Checks the launcher version read from GarsaZo.App.exe in a folder, where that file is a copy of
 * the assembly holding CatalogLiveService. An update is offered only for a higher catalog version,
 * not for an equal or empty one.
 */
using System.IO;
using GarsaZo.Core.Catalog;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class CatalogLiveServiceTests
    {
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
            // The GUID in N format is 32 hex digits without hyphens, so each call gets a new
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "garsazo-catalog-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
