/*
 * Installs and uninstalls a translation with each engine type the catalog can name, each on a
 * temporary game folder built here. It checks the files changed, the backups kept and that
 * uninstall puts the folder back. GameKit makes the folders and writes package zips into the hub's
 * data folder, where the hub serves them. It then publishes a one-game catalog, reads it back as
 * the launcher does and calls PatchInstaller the way the game page does. Snapshot hashes every
 * file, so comparing a snapshot taken before install with one taken after uninstall proves the
 * contents are restored byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;
using GarsaZo.Tests.Hub;
using Xunit;

namespace GarsaZo.Tests.Patching
{
    /// <summary>Install and uninstall with each engine of the catalog, on game folders made here.</summary>
    [Collection("hub")]
    public class EngineInstallTests
    {
        /// <summary>
        /// The entry prefix of the I18N texts inside the LuaScripts.xdf zip, used both to build the
        /// archive and to read the Spanish slot back.
        /// </summary>
        private const string I18N = "xfs/luascripts/Data/I18N/";
        private readonly HubFixture _hub;

        public EngineInstallTests(HubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public void CopiaPayloadIsTheDefaultAndUninstallPutsTheGameBack()
        {
            // Brackets and braces in the folder name are kept in the install state and in the config.
            string root = GameKit.NewDir("copia [GOTY] {IT}");
            GameKit.Put(root, "Gioco.exe", "exe", "Data/testi.txt", "english");
            Dictionary<string, string> before = GameKit.Snapshot(root);
            // Entries under payload/ map onto the game root: payload/Data/testi.txt replaces
            // Data/testi.txt, and payload/Data/nuovo.txt adds a file that did not exist.
            GameKit.Package(_hub, "copia-it.zip", "payload/Data/testi.txt", "italiano", "payload/Data/nuovo.txt", "aggiunto");
            // No motore is given, so the final assertion requires that the install fell back to
            // copia_payload.
            CatalogGame game = GameKit.Publish(_hub, new { id = "copia", nome = "Copia", sonda = "Gioco.exe",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "copia-it.zip" } } });

            InstallState st = GameKit.InstallAsTheLauncher(game, root);

            Assert.Equal("italiano", File.ReadAllText(Path.Combine(root, "Data", "testi.txt")));
            Assert.Equal("aggiunto", File.ReadAllText(Path.Combine(root, "Data", "nuovo.txt")));
            // Only the replaced file is recorded as modified, with a backup holding its English
            // text; the added file has no entry.
            Assert.Equal("english", File.ReadAllText(Assert.Single(st.Modificati).Backup));
            GameKit.AssertInstalledAndActive(game, root, "copia_payload");

            GameKit.UninstallAsTheLauncher(game);
            // Equal snapshots mean the added file was removed and the original text restored.
            Assert.Equal(before, GameKit.Snapshot(root));
        }

        [Fact]
        public void ReplaceAssetsSwapsGameFilesAndPutsTheOriginalsBack()
        {
            string root = GameKit.NewDir("sostituisci");
            GameKit.Put(root, "Gioco.exe", "exe", "Data/a.pak", "originale a", "Data/b.pak", "originale b");
            Dictionary<string, string> before = GameKit.Snapshot(root);
            GameKit.Package(_hub, "sostituisci-it.zip", "payload/Data/a.pak", "italiano a");
            CatalogGame game = GameKit.Publish(_hub, new { id = "sostituisci", nome = "Sostituisci", sonda = "Gioco.exe",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "sostituisci-it.zip", motore = new { tipo = "replace_assets" } } } });

            GameKit.InstallAsTheLauncher(game, root);

            Assert.Equal("italiano a", File.ReadAllText(Path.Combine(root, "Data", "a.pak")));
            // The original is kept under the state folder in "<id>_backup", with its relative path
            // flattened by '_', so Data/a.pak becomes Data_a.pak.
            Assert.Equal("originale a", File.ReadAllText(Path.Combine(LauncherPaths.StatoDir, "sostituisci_backup", "Data_a.pak")));
            GameKit.AssertInstalledAndActive(game, root, "replace_assets");

            GameKit.UninstallAsTheLauncher(game);
            Assert.Equal(before, GameKit.Snapshot(root));
        }

        [Fact]
        public void UnrealPakGoesToTheModsFolderAndIsRemovedOnUninstall()
        {
            string root = GameKit.NewDir("unreal");
            GameKit.Put(root, "DS/Content/Paks/DragonSword-Windows.pak", "base");
            Dictionary<string, string> before = GameKit.Snapshot(root);
            GameKit.Package(_hub, "unreal-it.zip", "pak/DragonSword_IT.pak", "pak italiano");
            // The probe is the DS folder, and the pak is expected in DS/Content/Paks/~mods next to
            // the game's base pak.
            CatalogGame game = GameKit.Publish(_hub, new { id = "unreal", nome = "Unreal", sonda = "DS",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "unreal-it.zip", motore = new { tipo = "unreal_pak" } } } });

            GameKit.InstallAsTheLauncher(game, root);

            Assert.Equal("pak italiano", File.ReadAllText(Path.Combine(root, "DS", "Content", "Paks", "~mods", "DragonSword_IT.pak")));
            GameKit.AssertInstalledAndActive(game, root, "unreal_pak");

            GameKit.UninstallAsTheLauncher(game);
            // Snapshot lists files only, so this proves the added pak is gone but says nothing
            // about the ~mods folder itself.
            Assert.Equal(before, GameKit.Snapshot(root));
        }

        [Fact]
        public void FareverSlotWritesTheTextsIntoResPakAndRestoresTheSlot()
        {
            // res.pak: a 64-byte header naming the German texts, then the slot at 64 + 16, 32 bytes long.
            string root = GameKit.NewDir("farever");
            // The 120 bytes are laid out as the 64-byte header, then 16 bytes to the slot, then
            // the 32-byte slot at offset 80, then 8 trailing bytes.
            byte[] pak = new byte[120];
            // The text file's name sits at offset 8, after a carriage-return byte, and install is
            // expected to rename it to export_it.xml.
            Encoding.ASCII.GetBytes("\rexport_de.xml").CopyTo(pak, 8);
            // Exactly 32 bytes: the 29-character German XML padded with three spaces to fill the
            // slot.
            byte[] slot = Encoding.ASCII.GetBytes("<de><name>Schwert</name></de>   ");
            slot.CopyTo(pak, 80);
            GameKit.Put(root, "Farever.exe", "exe");
            File.WriteAllBytes(Path.Combine(root, "res.pak"), pak);
            string xml = "<t><name>Spada</name></t>";
            GameKit.Package(_hub, "farever-it.zip", "export_it.xml", xml);
            CatalogGame game = GameKit.Publish(_hub, new { id = "farever-slot", nome = "Farever", sonda = "res.pak",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "farever-it.zip",
                    motore = new { tipo = "farever_slot", file = "export_it.xml", header_size = 64, data_ofs = 16, slot_size = 32 } } } });

            GameKit.InstallAsTheLauncher(game, root);
            // A second install (a patch update) first puts the game's own bytes back.
            GameKit.InstallAsTheLauncher(game, root);

            byte[] now = File.ReadAllBytes(Path.Combine(root, "res.pak"));
            // The slot holds the 25-character Italian XML followed by 32 - 25 = 7 newline bytes.
            Assert.Equal(xml + new string('\n', 32 - xml.Length), Encoding.ASCII.GetString(now, 80, 32));
            Assert.Contains("\rexport_it.xml", Encoding.ASCII.GetString(now, 0, 64));
            Assert.Equal(xml, File.ReadAllText(Path.Combine(root, "res", "lang", "export_it.xml")));
            // The backup still holds the German slot bytes after two installs, so the second
            // install did not back up the first install's Italian bytes.
            Assert.Equal(slot, File.ReadAllBytes(Path.Combine(LauncherPaths.StatoDir, "farever_slot.bak")));
            GameKit.AssertInstalledAndActive(game, root, "farever_slot");

            GameKit.UninstallAsTheLauncher(game);
            // Uninstall restores every byte of res.pak, header name and slot alike, and deletes
            // the loose copy under res/lang.
            Assert.Equal(pak, File.ReadAllBytes(Path.Combine(root, "res.pak")));
            Assert.False(File.Exists(Path.Combine(root, "res", "lang", "export_it.xml")));
        }

        [Fact]
        public void AniimoTestiPutsItalianInTheSpanishSlotAndUninstallPutsEnglishThere()
        {
            string root = GameKit.NewDir("aniimo-testi");
            string lua = Path.Combine(root, "Aniimo_Data", "cvs", "res", "lua");
            Directory.CreateDirectory(lua);
            string xdf = Path.Combine(lua, "LuaScripts.xdf");
            // Each map gives a key an offset and length into its Compress bin, past the 4-byte
            // header. English "1": [4, 5] is "Hello" and "2": [9, 5] is "World"; Spanish "1": [4,
            // 4] is "Hola" and "2": [8, 5] is "Mundo".
            GameKit.Zip(xdf,
                I18N + "NewTextMap_en.json", "{\"_count\": 2, \"1\": [4, 5], \"2\": [9, 5]}",
                I18N + "Compress_en.bin", "HDR0HelloWorld",
                I18N + "NewTextMap_es_ES.json", "{\"_count\": 2, \"1\": [4, 4], \"2\": [8, 5]}",
                I18N + "Compress_es_ES.bin", "HDR1HolaMundo");
            // A minimal index with a placeholder MD5. Install must write the rewritten archive's
            // MD5 into it, as checked below.
            GameKit.Put(lua, "LuaScripts.xdt", "{\n    \"CMDataLen\": 1,\n    \"CMDataMD5\": \"00\",\n    \"CMEntryNum\": 4,\n    \"CMList\": []\n}");
            // Only text 1 is translated; its English hash still matches, so it is used.
            GameKit.Package(_hub, "aniimo-testi-it.zip", "testi/traduzione.tsv", "1\t" + Sha256Hex("Hello") + "\tCiao\n");
            CatalogGame game = GameKit.Publish(_hub, new { id = "aniimo-testi", nome = "Aniimo", sonda = "Aniimo_Data",
                lingue = new[] { new { codice = "IT", versione = "1.0", url = "aniimo-testi-it.zip",
                    motore = new { tipo = "aniimo_testi", file = "testi/traduzione.tsv" } } } });

            GameKit.InstallAsTheLauncher(game, root);

            Assert.Equal("Ciao", SpanishSlotText(xdf, "1"));
            // Text 2 has no translation, so its Spanish slot gets the English "World" rather than
            // keeping "Mundo".
            Assert.Equal("World", SpanishSlotText(xdf, "2"));
            // The index the game checks describes the rewritten archive.
            Assert.Contains(AniimoTestiEngine.ComputeMd5File(xdf), File.ReadAllText(Path.Combine(lua, "LuaScripts.xdt")));
            GameKit.AssertInstalledAndActive(game, root, "aniimo_testi");

            GameKit.UninstallAsTheLauncher(game);
            // After uninstall, the Spanish slot holds the English "Hello", not the original
            // "Hola".
            Assert.Equal("Hello", SpanishSlotText(xdf, "1"));
        }

        [Fact]
        public void AniimoCopiaPayloadSyncsTheLuaCopiesAndTheOfficialRestoreUndoesIt()
        {
            // A patch once copied by hand left its base Lua file; the official restore brings back the game's own.
            string root = GameKit.AniimoFolder();
            GameKit.Put(root, "Aniimo_Data/cvs/res/lua/LuaScripts.xdf", "xdf patch a mano");
            GameKit.AniimoPackage(_hub, "aniimo-it.zip");
            CatalogGame game = GameKit.Publish(_hub, GameKit.AniimoGame("aniimo", "aniimo-it.zip"));

            InstallState st = GameKit.InstallAsTheLauncher(game, root);

            // The Italian base Lua file must reach all three places the game keeps it: the base
            // folder, the StreamingAssets copy and the current build's folder.
            foreach (string copy in new[] { "Aniimo_Data/cvs/res/lua", "Aniimo_Data/StreamingAssets/cvs/res/lua", "Aniimo_Data/cvs/res/patchv2/lua/ver/1.0.5" })
                Assert.Equal("xdf italiano", File.ReadAllText(Path.Combine(root, copy, "LuaScripts.xdf")));
            Assert.True(File.Exists(Path.Combine(root, ".aniimo_it_version.json")));
            // 1.0.5 comes from version.txt through the catalog's versione_gioco rule.
            Assert.Equal("1.0.5", st.VersioneGioco);
            GameKit.AssertInstalledAndActive(game, root, "copia_payload");

            GameKit.UninstallAsTheLauncher(game);
            // The result is compared with a fresh AniimoFolder, so the hand-copied "xdf patch a
            // mano" is not restored; the package's official backups bring back "xdf ufficiale"
            // instead.
            Assert.Equal(GameKit.Snapshot(GameKit.AniimoFolder()), GameKit.Snapshot(root));
        }

        [Fact]
        public void AniimoCoreFilesMissingFromTheOfficialBackupComeBackFromTheInstallBackup()
        {
            string root = GameKit.AniimoFolder();
            // The official backup holds only the xdf, so the xdt and LuaCacheVer.txt must come
            // back from the backups the install itself took.
            GameKit.AniimoPackage(_hub, "aniimo-it.zip", "aniimo_it_patch/backups/1.0.5/LuaScripts.xdf", "xdf ufficiale");
            CatalogGame game = GameKit.Publish(_hub, GameKit.AniimoGame("aniimo", "aniimo-it.zip"));

            GameKit.InstallAsTheLauncher(game, root);
            GameKit.UninstallAsTheLauncher(game);

            Assert.Equal(GameKit.Snapshot(GameKit.AniimoFolder()), GameKit.Snapshot(root));
        }

        [Fact]
        public void AniimoOfficialRestoreTakesNoOtherBuildsBackups()
        {
            // Build 1.0.5's backup folder has no Lua files; build 1.0.15's backups are not this game's.
            string root = GameKit.AniimoFolder();
            GameKit.AniimoPackage(_hub, "aniimo-it.zip", "aniimo_it_patch/backups/1.0.5/leggimi.txt", "vuoto",
                "aniimo_it_patch/backups/1.0.15/LuaScripts.xdf", "xdf 1.0.15",
                "aniimo_it_patch/backups/1.0.15/LuaScripts.xdt", "xdt 1.0.15");
            CatalogGame game = GameKit.Publish(_hub, GameKit.AniimoGame("aniimo", "aniimo-it.zip"));

            GameKit.InstallAsTheLauncher(game, root);
            GameKit.UninstallAsTheLauncher(game);

            Assert.Equal(GameKit.Snapshot(GameKit.AniimoFolder()), GameKit.Snapshot(root));
        }

        /// <summary>
        /// Returns the UTF-8 text at the key's offset and length in the Spanish bin. The regex
        /// expects the map's exact "key": [offset, length] spacing, so key "1" in {"1": [4, 5]}
        /// reads 5 bytes from offset 4.
        /// </summary>
        private static string SpanishSlotText(string xdf, string key)
        {
            using (ZipArchive zip = ZipFile.OpenRead(xdf))
            {
                string map;
                using (StreamReader r = new StreamReader(zip.GetEntry(I18N + "NewTextMap_es_ES.json").Open())) map = r.ReadToEnd();
                byte[] bin;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole bin is loaded into memory, so the offsets from the map index it
                    // directly.
                    using (Stream s = zip.GetEntry(I18N + "Compress_es_ES.bin").Open()) s.CopyTo(ms);
                    bin = ms.ToArray();
                }
                Match m = Regex.Match(map, "\"" + key + "\": \\[(\\d+), (\\d+)\\]");
                return Encoding.UTF8.GetString(bin, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            }
        }

        /// <summary>
        /// Lowercase hex of the SHA-256 of the UTF-8 bytes, with BitConverter's dashes removed.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>Game folders, package zips and catalog entries for the game-job tests.</summary>
    internal static class GameKit
    {
        public static string NewDir(string name)
        {
            // An eight-character GUID suffix under the temp path gives every call its own folder,
            // so tests never share one.
            string dir = Path.Combine(Path.GetTempPath(), "garsazo-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes text files given as pairs: a path relative to root, then its text.</summary>
        public static void Put(string root, params string[] pathAndText)
        {
            // Arguments are read two at a time; an odd count throws IndexOutOfRangeException on
            // the last path.
            for (int i = 0; i < pathAndText.Length; i += 2)
            {
                string path = Path.Combine(root, pathAndText[i]);
                // Parent folders are created first, so a nested path like Data/testi.txt works on
                // an empty root.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathAndText[i + 1]);
            }
        }

        /// <summary>A zip of text entries given as pairs: the entry name, then its text.</summary>
        public static void Zip(string path, params string[] entryAndText)
        {
            // ZipFile.Open in Create mode fails when the file already exists, so an old zip is
            // deleted first. This is what lets a test rewrite a package, as the tampering check
            // does.
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < entryAndText.Length; i += 2)
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(entryAndText[i]).Open()))
                        w.Write(entryAndText[i + 1]);
        }

        /// <summary>A package file in the hub's data folder (a catalog url naming it is served by the hub).</summary>
        public static void Package(HubFixture hub, string name, params string[] entryAndText)
        {
            Zip(Path.Combine(hub.DataDir, name), entryAndText);
        }

        /// <summary>Publishes one game as the hub's catalog and returns it as the launcher reads it.</summary>
        public static CatalogGame Publish(HubFixture hub, object gioco)
        {
            // The catalog file is replaced with only this game, so each Publish drops whatever
            // earlier tests published.
            File.WriteAllText(Path.Combine(hub.DataDir, "catalogo.json"),
                new JavaScriptSerializer().Serialize(new { giochi = new[] { gioco } }));
            // The game is returned as parsed from the hub's HTTP response, not as the object
            // passed in, so it carries whatever that response holds.
            ApiJsonResult res = LauncherHttpClient.SendJson("GET", CatalogLiveService.CatalogApiFromHub(hub.Hub), null, null);
            Assert.True(res.Ok, res.Error);
            return CatalogDocumentLoader.Parse(res.BodyText).Giochi[0];
        }

        /// <summary>The install the game page starts: first language, the launcher's own folders.</summary>
        public static InstallState InstallAsTheLauncher(CatalogGame game, string root)
        {
            // The first language is always installed, into the launcher's own state, cache and
            // config locations, which the later checks read back.
            return PatchInstaller.Install(new PatchInstallRequest
            {
                Game = game,
                Lingua = game.Lingue[0],
                Radice = root,
                StatoDir = LauncherPaths.StatoDir,
                CacheDir = LauncherPaths.CacheDir,
                ConfigPath = LauncherPaths.ConfigFile
            }, null);
        }

        /// <summary>The uninstall the game page starts, then checks the install state is gone.</summary>
        public static void UninstallAsTheLauncher(CatalogGame game)
        {
            // The root is taken from the config entry written at install, not passed in, so this
            // follows the launcher's own path.
            PatchInstaller.Uninstall(game, LauncherPaths.StatoDir, PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile), null);
            Assert.False(InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id));
        }

        public static void AssertInstalledAndActive(CatalogGame game, string root, string motore)
        {
            // Three stores must agree: the install state names the engine, the config holds the
            // game root, and the evaluator reports "attiva".
            Assert.Equal(motore, InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id).MotoreTipo);
            Assert.Equal(root, ConfigPathsStore.GetPercorso(LauncherPaths.ConfigFile, game.Id));
            Assert.Equal("attiva", PatchStatusEvaluator.Evaluate(game, null).Stato);
        }

        /// <summary>Every file under root (relative path, '/' separated) with its SHA-256.</summary>
        public static Dictionary<string, string> Snapshot(string root)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            // Keys drop the root and its separator and use '/', so snapshots of two different
            // roots can be compared, as the Aniimo tests do with a fresh folder.
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                files[f.Substring(root.Length + 1).Replace('\\', '/')] = GarsaZo.Core.Security.FileFingerprint.ComputeSha256Hex(f);
            return files;
        }

        /// <summary>An Aniimo folder at build 1.0.5: the base Lua set, its StreamingAssets copy and its build copy.</summary>
        public static string AniimoFolder()
        {
            string root = NewDir("aniimo");
            Put(root, "Aniimo.exe", "exe", "version.txt", "1.0.5");
            foreach (string dir in new[] { "Aniimo_Data/cvs/res/lua", "Aniimo_Data/StreamingAssets/cvs/res/lua", "Aniimo_Data/cvs/res/patchv2/lua/ver/1.0.5" })
                Put(root, dir + "/LuaScripts.xdf", "xdf ufficiale", dir + "/LuaScripts.xdt", "xdt ufficiale", dir + "/LuaCacheVer.txt", "1,13,ufficiale");
            return root;
        }

        /// <summary>
        /// The Aniimo package: the Italian base Lua set, the version marker and the backup entries
        /// given (by default the official 1.0.5 backups).
        /// </summary>
        public static void AniimoPackage(HubFixture hub, string name, params string[] backups)
        {
            // No backups given means the official 1.0.5 set, whose texts match what AniimoFolder
            // writes.
            if (backups.Length == 0)
                backups = new[] { "aniimo_it_patch/backups/1.0.5/LuaScripts.xdf", "xdf ufficiale",
                    "aniimo_it_patch/backups/1.0.5/LuaScripts.xdt", "xdt ufficiale",
                    "aniimo_it_patch/backups/1.0.5/LuaCacheVer.txt", "1,13,ufficiale" };
            List<string> entries = new List<string> {
                "payload/Aniimo_Data/cvs/res/lua/LuaScripts.xdf", "xdf italiano",
                "payload/Aniimo_Data/cvs/res/lua/LuaScripts.xdt", "xdt italiano",
                "payload/Aniimo_Data/cvs/res/lua/LuaCacheVer.txt", "1,13,italiano",
                "version.json", "{\"versione\":\"1.2.0\"}" };
            entries.AddRange(backups);
            Package(hub, name, entries.ToArray());
        }

        /// <summary>
        /// versione_gioco takes the first run of non-space characters in version.txt, e.g. "1.0.5".
        /// The engine is named copia_payload explicitly.
        /// </summary>
        public static object AniimoGame(string id, string url)
        {
            return new
            {
                id = id, nome = "Aniimo", processo = "Aniimo", sonda = "Aniimo.exe",
                versione_gioco = new { tipo = "file", percorso = "version.txt", cerca = "^(\\S+)" },
                lingue = new[] { new { codice = "IT", versione = "1.2.0", url = url, motore = new { tipo = "copia_payload" } } }
            };
        }
    }
}
