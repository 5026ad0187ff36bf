/*
 * Checks that realigning a self-updated game copies the installed Italian Lua set into the new
 * build folder and records the new game version. The game is installed through GameKit first. An
 * update is then simulated by writing version 1.0.6 and official files under a 1.0.6 build folder,
 * after which TryLocal must bring the status back to "attiva".
 */
using System.IO;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Patching
{
    [Collection("hub")]
    public class AniimoRealignTests
    {
        private readonly HubFixture _hub;

        public AniimoRealignTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void RealignCopiesTheItalianLuaIntoTheNewBuildAndRecordsIt()
        {
            string root = GameKit.AniimoFolder();
            GameKit.AniimoPackage(_hub, "allinea-it.zip");
            CatalogGame game = GameKit.Publish(_hub, GameKit.AniimoGame("aniimo-allinea", "allinea-it.zip"));
            GameKit.InstallAsTheLauncher(game, root);
            // The game updates itself to build 1.0.6, with official Lua files in a new build folder.
            string build = Path.Combine(root, "Aniimo_Data", "cvs", "res", "patchv2", "lua", "ver", "1.0.6");
            GameKit.Put(root, "version.txt", "1.0.6");
            GameKit.Put(build, "LuaScripts.xdf", "xdf 1.0.6", "LuaScripts.xdt", "xdt 1.0.6", "LuaCacheVer.txt", "1,13,1.0.6");
            // The new version file and build folder alone put the patch in the "allineabile"
            // state.
            Assert.Equal("allineabile", PatchStatusEvaluator.Evaluate(game, null).Stato);

            RealignResult r = AniimoRealignService.TryLocal(game, game.Lingue[0], root, null);

            Assert.True(r.Ok, r.Messaggio);
            Assert.Equal("xdf italiano", File.ReadAllText(Path.Combine(build, "LuaScripts.xdf")));
            // The install state now records 1.0.6 as the game version.
            Assert.Equal("1.0.6", InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id).VersioneGioco);
            Assert.Equal("attiva", PatchStatusEvaluator.Evaluate(game, null).Stato);
            // The engine type is changed in memory only. It shows that TryLocal refuses any engine
            // other than copia_payload, answering with a message instead.
            game.Lingue[0].Motore.Tipo = "replace_assets";
            Assert.Equal("Allinea locale solo per Aniimo (copia_payload).", AniimoRealignService.TryLocal(game, game.Lingue[0], root, null).Messaggio);
        }
    }
}
