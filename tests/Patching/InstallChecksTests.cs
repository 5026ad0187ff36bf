/*
 * Checks the refusals that must come before any file in the game folder changes, and the warning
 * text shown before installing. The first test breaks the key id, then the signature, then the
 * package on the hub, then points at an unwritable folder; after all four, the folder and install
 * state must be untouched. The second builds a folder holding another translation and a
 * hand-copied patch, plus a clean folder, and checks the combined warning and its absence.
 */
using System;
using System.Collections.Generic;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;
using GarsaZo.Core.Security;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Patching
{
    /// <summary>What stops an install before the game folder changes, and the warnings shown before it.</summary>
    [Collection("hub")]
    public class InstallChecksTests
    {
        private readonly HubFixture _hub;

        public InstallChecksTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void InstallIsRefusedBeforeTheGameFolderChanges()
        {
            string root = GameKit.NewDir("rifiuti");
            GameKit.Put(root, "Gioco.exe", "exe", "Data/testi.txt", "english");
            Dictionary<string, string> before = GameKit.Snapshot(root);
            GameKit.Package(_hub, "rifiuti-it.zip", "payload/Data/testi.txt", "italiano");
            CatalogGame game = GameKit.Publish(_hub, new { id = "rifiuti", nome = "Rifiuti", sonda = "Gioco.exe",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "rifiuti-it.zip" } } });
            CatalogLingua lingua = game.Lingue[0];
            // The catalog's values are saved so they can be put back before the tampering check.
            string keyId = lingua.KeyId, signature = lingua.Signature;

            // Only the in-memory catalog object changes; the catalog on the hub stays as
            // published.
            lingua.KeyId = "chiave-sconosciuta";
            Assert.Contains("unknown_keyId", Assert.Throws<InvalidOperationException>(() => GameKit.InstallAsTheLauncher(game, root)).Message);
            lingua.KeyId = null;
            lingua.Signature = null;
            // With no key id and no signature, the message is the unsigned-release text followed
            // by its code in square brackets.
            Assert.Equal(SignedReleaseVerifier.UserMessageUnsigned + " [" + SignedReleaseVerifier.SecurityCodeUnsigned + "]",
                Assert.Throws<InvalidOperationException>(() => GameKit.InstallAsTheLauncher(game, root)).Message);
            // The package changes on the hub after the launcher read the catalog.
            lingua.KeyId = keyId;
            lingua.Signature = signature;
            // Rewriting the zip after publishing leaves the catalog's old signature, which the
            // downloaded bytes no longer match.
            GameKit.Package(_hub, "rifiuti-it.zip", "payload/Data/testi.txt", "manomesso!");
            Assert.StartsWith("Il file scaricato non corrisponde alla firma attesa.",
                Assert.Throws<InvalidOperationException>(() => GameKit.InstallAsTheLauncher(game, root)).Message);
            // /proc takes no new file, not even from root (which runs these tests).
            Assert.StartsWith("Non ho il permesso di scrivere in /proc.",
                Assert.Throws<UnauthorizedAccessException>(() => GameKit.InstallAsTheLauncher(game, "/proc")).Message);

            // No refusal touched the folder or left an install state behind.
            Assert.Equal(before, GameKit.Snapshot(root));
            Assert.False(InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id));
        }

        [Fact]
        public void WarningsNameAnotherTranslationAndAPatchCopiedByHand()
        {
            string root = GameKit.NewDir("avvisi");
            // Gioco_IT_P.pak is this language's expected file and pakchunk0_P.pak matches the
            // original-pak pattern, so only ZZ_Traduzione_P.pak counts as another translation.
            GameKit.Put(root, "Paks/Gioco-Windows.pak", "base", "Paks/pakchunk0_P.pak", "originale",
                "Paks/Gioco_IT_P.pak", "nostra", "Paks/ZZ_Traduzione_P.pak", "altra", "Binaries/it_patch.dll", "vecchia");
            CatalogGame game = GameKit.Publish(_hub, new { id = "avvisi", nome = "Avvisi", sonda = "Paks",
                pak_originali = new[] { "pakchunk*_P.pak" },
                patch_precedente = new { file_spia = new[] { "Binaries/it_patch.dll" }, descrizione = "patch amatoriale" },
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "avvisi-it.zip", file_attesi = new[] { "Paks/Gioco_IT_P.pak" } } } });

            string[] altre = PreInstallChecks.FindAltraTraduzione(game, game.Lingue[0], root);
            PatchPrecedenteInfo precedente = PreInstallChecks.FindPatchPrecedente(game, root);

            // The two warnings are joined by a blank line, with the other translation first.
            Assert.Equal("Nella cartella c'e' gia' un'altra traduzione (ZZ_Traduzione_P.pak). Toglila prima di continuare."
                + Environment.NewLine + Environment.NewLine
                + "C'e' una vecchia traduzione installata a mano (patch amatoriale): verra' sostituita.",
                PreInstallChecks.BuildWarningMessage(altre, precedente));
            string clean = GameKit.NewDir("pulita");
            GameKit.Put(clean, "Paks/Gioco-Windows.pak", "base", "Paks/pakchunk0_P.pak", "originale");
            // With nothing found in the clean folder, the message is null.
            Assert.Null(PreInstallChecks.BuildWarningMessage(
                PreInstallChecks.FindAltraTraduzione(game, game.Lingue[0], clean), PreInstallChecks.FindPatchPrecedente(game, clean)));
        }
    }
}
