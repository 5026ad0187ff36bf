using System.Diagnostics;
using System.IO;
using System.Threading;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Games;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;
using Xunit;

namespace GarsaZo.Tests.Patching
{
    /// <summary>Finding the game folder and launching the game (in the hub collection: they share config.json).</summary>
    [Collection("hub")]
    public class GameFolderTests
    {
        [Fact]
        public void GameRootComesFromTheSavedFolderThroughTheSondaThenFromTheKnownPaths()
        {
            string root = GameKit.NewDir("cartella");
            string noto = GameKit.NewDir("noto");
            GameKit.Put(root, "Content/Gioco.exe", "exe");
            GameKit.Put(noto, "Gioco.exe", "exe");
            CatalogGame game = new CatalogGame { Id = "cartella", Sonda = "Gioco.exe", PercorsiNoti = new[] { noto } };

            Assert.Equal(noto, PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile));
            // A saved folder above the game resolves through the sonda to its Content folder.
            ConfigPathsStore.SetPercorso(LauncherPaths.ConfigFile, game.Id, root);
            Assert.Equal(Path.Combine(root, "Content"), PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile));
            ConfigPathsStore.SetPercorso(LauncherPaths.ConfigFile, game.Id, Path.Combine(root, "Content"));
            Assert.Equal(Path.Combine(root, "Content"), PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile));
            // A chosen folder without the sonda is refused, as the folder dialog does.
            Assert.Null(GameFinder.ResolveRootWithSonda(GameKit.NewDir("altro"), game.Sonda));
        }

        [Fact]
        public void LaunchStartsTheCatalogExecutableInTheGameFolder()
        {
            string root = GameKit.NewDir("avvio");
            GameKit.Put(root, "Binaries/Gioco.exe", "#!/bin/sh\necho avviato > avviato.txt\n");
            // Mono starts a file through the shell only when it may be executed.
            Process.Start("chmod", "+x \"" + Path.Combine(root, "Binaries", "Gioco.exe") + "\"").WaitForExit();
            CatalogGame game = new CatalogGame { Id = "avvio", Eseguibile = "Binaries/Gioco.exe", Processo = "Gioco" };
            string error;

            Assert.True(PatchInstaller.TryLaunch(game, root, out error), error);
            string marker = Path.Combine(root, "avviato.txt");
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker));

            string empty = GameKit.NewDir("vuota");
            Assert.False(PatchInstaller.TryLaunch(game, empty, out error));
            Assert.Equal("Non trovo l'eseguibile del gioco in " + empty, error);
            Assert.False(PatchInstaller.TryLaunch(game, null, out error));
            Assert.Equal("Cartella del gioco non impostata.", error);
        }
    }
}
