/*
 * Applies a catalog language package to a game folder and takes it off again. PatchFileOps checks
 * write access and replaces single files while recording fingerprints and backups.
 * PatchInstaller.Install validates the request and removes any earlier install. It then stages the
 * package (signature check, cache or download, hash check, extraction), hands the extracted folder
 * to the engine named in the catalog, and finally writes the InstallState and stores the game root
 * in the config. Uninstall reads that state back and picks a restore path by engine type. Progress
 * is reported as a percentage with a message through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarsaZo.Core.Games;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Operazioni sui file del gioco: verifica dei permessi di scrittura e copia
    /// con registro e backup degli originali.
    /// </summary>
    public static class PatchFileOps
    {
        /// <summary>
        /// Throws DirectoryNotFoundException for a missing root, or UnauthorizedAccessException
        /// when a test file cannot be written and deleted there.
        /// </summary>
        public static void EnsureWritable(string radice)
        {
            if (string.IsNullOrEmpty(radice) || !Directory.Exists(radice))
                throw new DirectoryNotFoundException("Cartella del gioco non trovata: " + radice);

            // A random GUID in the name keeps the probe from overwriting an existing file.
            string probe = Path.Combine(radice, ".rdn_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception)
            {
                // Any failure in writing or deleting the probe is reported as a permission problem
                // that asks the user to run as administrator.
                throw new UnauthorizedAccessException(
                    "Non ho il permesso di scrivere in " + radice + ".\n\n" +
                    "Chiudi il launcher e riaprilo come amministratore: tasto destro sull'icona, Esegui come amministratore.");
            }
        }

        /// <summary>
        /// Sostituisce un file del gioco, salvando l'originale nel backup del launcher
        /// quando richiesto.
        /// </summary>
        public static CopyRegistroResult CopyWithRegistro(string src, string dst, string radice,
            string statoDir, bool backup)
        {
            // Creates the destination folder first, so copies into new subfolders work.
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            PatchFileRecord modified = null;
            // A backup is made only when requested and only when a file already exists at dst. A
            // brand-new file is instead reported in File.
            if (backup && File.Exists(dst))
            {
                // The backup folder is named after the last folder of the root; TrimEnd stops a
                // trailing separator from giving an empty name. For example, a root ending in
                // "\Foo\" gives "Foo_backup".
                string backupDir = Path.Combine(statoDir,
                    Path.GetFileName(radice.TrimEnd('\\', '/')) + "_backup");
                if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
                string rel = PathSafety.GetRelativeFrom(radice, dst);
                // The relative path is flattened into one file name, so "res\lang\a.xml" is saved
                // as "res_lang_a.xml".
                string safe = rel.Replace('\\', '_').Replace('/', '_');
                string backupPath = Path.Combine(backupDir, safe);
                FileRetry.CopyWithRetry(dst, backupPath, 8);
                FileFingerprintInfo bk = FileFingerprint.Compute(dst);
                modified = new PatchFileRecord
                {
                    Percorso = dst,
                    Relativo = rel,
                    Sha256 = bk.Sha256,
                    Dimensione = bk.Dimensione,
                    Modificato = bk.Modificato,
                    Backup = backupPath
                };
            }

            // The package file is copied only after the original has been saved, so the backup
            // always holds the pre-install content.
            FileRetry.CopyWithRetry(src, dst, 8);
            FileFingerprintInfo fp = FileFingerprint.Compute(dst);

            // Exactly one of File or Modificato is set in the result. A replaced file carries the
            // new fingerprint plus the path of the saved original.
            if (modified != null)
            {
                // aggiorna anche l'impronta del modificato dopo la sostituzione
                modified.Sha256 = fp.Sha256;
                modified.Dimensione = fp.Dimensione;
                modified.Modificato = fp.Modificato;
                return new CopyRegistroResult { File = null, Modificato = modified };
            }

            return new CopyRegistroResult
            {
                File = new PatchFileRecord
                {
                    Percorso = dst,
                    Relativo = PathSafety.GetRelativeFrom(radice, dst),
                    Sha256 = fp.Sha256,
                    Dimensione = fp.Dimensione,
                    Modificato = fp.Modificato
                },
                Modificato = null
            };
        }
    }

    public sealed class PatchInstallRequest
    {
        /// <summary>
        /// Game, Lingua and Radice are required; Install throws when any of them is missing or when
        /// Radice is not an existing folder.
        /// </summary>
        public GarsaZo.Core.Catalog.CatalogGame Game { get; set; }
        public GarsaZo.Core.Catalog.CatalogLingua Lingua { get; set; }
        public string Radice { get; set; }
        /// <summary>Root dati; default <see cref="LauncherPaths.StatoDir"/>.</summary>
        public string StatoDir { get; set; }
        /// <summary>Cache package; default <see cref="LauncherPaths.CacheDir"/>.</summary>
        public string CacheDir { get; set; }
        /// <summary>Config percorsi; default <see cref="LauncherPaths.ConfigFile"/>.</summary>
        public string ConfigPath { get; set; }
    }

    public static class PatchInstaller
    {
        /// <summary>
        /// Steps run in a fixed order. Validation and the write-access probe happen before anything
        /// is removed or downloaded. The state file is written only after the engine succeeds, so
        /// an exception leaves no new state behind.
        /// </summary>
        public static InstallState Install(PatchInstallRequest req, Action<int, string> report)
        {
            if (report == null) report = (a, b) => { };
            if (req == null || req.Game == null || req.Lingua == null)
                throw new ArgumentException("Richiesta installazione incompleta.");
            if (string.IsNullOrEmpty(req.Radice) || !Directory.Exists(req.Radice))
                throw new DirectoryNotFoundException("Cartella del gioco non trovata: " + req.Radice);

            string statoDir = string.IsNullOrEmpty(req.StatoDir) ? LauncherPaths.StatoDir : req.StatoDir;
            string cacheDir = string.IsNullOrEmpty(req.CacheDir) ? LauncherPaths.CacheDir : req.CacheDir;
            string configPath = string.IsNullOrEmpty(req.ConfigPath) ? LauncherPaths.ConfigFile : req.ConfigPath;
            // EnsureDirs runs even when the request overrides the folders, and those overrides are
            // not created here.
            LauncherPaths.EnsureDirs();

            PatchFileOps.EnsureWritable(req.Radice);

            // An earlier install of the same game is removed first, using this request's root, so
            // its backups are restored before new files land.
            if (InstallStateStore.Exists(statoDir, req.Game.Id))
            {
                report(0, "Rimuovo la versione precedente...");
                Uninstall(req.Game, statoDir, req.Radice, report);
            }

            // The work folder is keyed by game id and language code, defaulting to "IT".
            string work = PatchPackageStage.WorkDir(cacheDir, req.Game.Id, req.Lingua.Codice ?? "IT");
            PatchPackageStage.EnsureWorkDir(work);
            string extract = PatchPackageStage.ExtractDir(work);
            string zip = PatchPackageStage.ArchivePath(work, req.Lingua.Url ?? "pack.zip");

            // The catalog's release metadata goes through the signature verifier before any cached
            // or downloaded archive is used.
            SignedReleaseVerifier.RequireValidIfSigned(new SignedReleaseInfo
            {
                Type = "game-release",
                GameId = req.Game.Id,
                Version = req.Lingua.Versione,
                SizeBytes = req.Lingua.SizeBytes,
                Sha256 = req.Lingua.Sha256,
                DownloadUrl = req.Lingua.Url,
                CreatedAt = req.Lingua.CreatedAt,
                KeyId = req.Lingua.KeyId,
                Signature = req.Lingua.Signature
            });

            bool cacheOk = false;
            // The cache is used only when the catalog gives a hash. Without one, the package is
            // downloaded every time.
            if (!string.IsNullOrEmpty(req.Lingua.Sha256))
                cacheOk = PatchPackageStage.IsCachedValid(zip, req.Lingua.Sha256);

            if (!cacheOk)
            {
                if (string.IsNullOrEmpty(req.Lingua.Url))
                    throw new InvalidOperationException("Nel catalogo manca l'URL del pacchetto per " + req.Game.Nome + ".");
                report(2, "Scarico il pacchetto...");
                Http.RemoteFileDownloader.DownloadToFile(req.Lingua.Url, zip, (p, t) =>
                {
                    // Download progress is mapped onto 2–55; for example p = 100 gives 2 + 55 =
                    // 57, which is capped at 55.
                    int pct = 2 + (int)(p * 0.55);
                    report(pct > 55 ? 55 : pct, t);
                });
            }
            else report(50, "Pacchetto gia scaricato, uso la cache.");

            // The hash is checked for both a cached and a freshly downloaded archive. Without a
            // catalog hash, no check is made.
            if (!string.IsNullOrEmpty(req.Lingua.Sha256))
            {
                report(58, "Verifica integrita...");
                if (!ReleaseIntegrity.VerifySha256File(zip, req.Lingua.Sha256))
                    throw new InvalidOperationException("Il file scaricato non corrisponde alla firma attesa. Download corrotto o pacchetto manomesso.");
            }

            report(62, "Estrazione...");
            PackageExtractor.ExtractZip(zip, extract);

            string engine = req.Lingua.Motore != null ? req.Lingua.Motore.Tipo : null;
            // A catalog entry with no engine, or no engine type, uses the plain copy engine.
            if (string.IsNullOrEmpty(engine)) engine = "copia_payload";

            PatchFileRecord[] files = new PatchFileRecord[0];
            PatchFileRecord[] mods = new PatchFileRecord[0];
            Action<int, string> step = (p, t) =>
            {
                // Engine progress is mapped onto 65–98, leaving 100 for the final report. For
                // example, p = 50 gives 65 + 16 = 81.
                int pct = 65 + (int)(p * 0.33);
                if (pct > 98) pct = 98;
                report(pct, t);
            };

            // Matching is case-insensitive, and any unrecognised type falls through to the copy
            // engine.
            switch ((engine ?? "").ToLowerInvariant())
            {
                case "replace_assets":
                    ReplaceAssetsResult repl = ReplaceAssetsEngine.Install(
                        req.Radice, extract, req.Game.Id, statoDir, step);
                    if (repl.Modificati != null) mods = repl.Modificati;
                    break;
                case "unreal_pak":
                    string paktarget = req.Lingua.Motore != null ? req.Lingua.Motore.File : null;
                    string paksub = req.Lingua.Motore != null ? req.Lingua.Motore.Destinazione : null;
                    CopyRegistroResult pak = UnrealPakEngine.Install(req.Radice, extract,
                        statoDir, paktarget, paksub, step);
                    if (pak.File != null) files = new[] { pak.File };
                    break;
                case "farever_slot":
                    GarsaZo.Core.Catalog.CatalogMotore motore = req.Lingua.Motore;
                    // A null Motore.File is passed on and replaced by export_it.xml inside
                    // FareverSlotEngine.
                    string xmlTarget = motore != null ? motore.File : "export_it.xml";
                    FareverInstallResult farever = FareverSlotEngine.Install(req.Radice, extract, statoDir,
                        xmlTarget,
                        motore != null ? motore.HeaderSize : 0, motore != null ? motore.DataOfs : 0,
                        motore != null ? motore.SlotSize : 0, step);
                    // The language copy is recorded as an added file and res.pak as a modified
                    // one. Its slot backup lives in farever_slot.bak, not in the record.
                    files = new[] { farever.XmlFile };
                    mods = new[] { farever.PakModificato };
                    break;
                case "aniimo_testi":
                    string source = extract;
                    if (req.Lingua.Motore != null && !string.IsNullOrEmpty(req.Lingua.Motore.File))
                        source = Path.Combine(extract, req.Lingua.Motore.File);
                    AniimoApplyResult aniimo = AniimoTestiEngine.Apply(req.Radice, source, false, step);
                    if (aniimo.Modificati != null) mods = aniimo.Modificati;
                    break;
                case "copia_payload":
                default:
                    CopiaPayloadResult cp = CopiaPayloadEngine.InstallFiles(req.Radice, extract,
                        statoDir, step);
                    if (cp.File != null) files = cp.File;
                    if (cp.Modificati != null) mods = cp.Modificati;
                    // After the payload copy, the Lua sync results are merged in with Concat,
                    // which also drops null records; then the package's version markers are
                    // copied.
                    string hostVersion = ReadGameVersion(req.Game, req.Radice);
                    CopiaPayloadResult lua = AniimoLuaSync.Sync(req.Radice, hostVersion, statoDir);
                    files = Concat(files, lua.File);
                    mods = Concat(mods, lua.Modificati);
                    CopiaPayloadEngine.CopyVersionMarkers(extract, req.Radice);
                    break;
            }

            // The game version is read after the engine has run, so it reflects the patched
            // folder.
            string gameVersion = ReadGameVersion(req.Game, req.Radice);
            InstallState state = new InstallState
            {
                Gioco = req.Game.Id,
                Lingua = req.Lingua.Codice,
                Versione = req.Lingua.Versione,
                Radice = req.Radice,
                Data = DateTime.Now.ToString("s"),
                VersioneGioco = gameVersion,
                File = files,
                Modificati = mods,
                MotoreTipo = engine
            };
            // The engine parameters are saved so that Uninstall can work without the catalog,
            // which farever_slot needs for its header size and data offset.
            if (req.Lingua.Motore != null)
            {
                state.MotoreFile = req.Lingua.Motore.File;
                state.MotoreHeaderSize = req.Lingua.Motore.HeaderSize;
                state.MotoreDataOfs = req.Lingua.Motore.DataOfs;
                state.MotoreSlotSize = req.Lingua.Motore.SlotSize;
            }
            InstallStateStore.Write(statoDir, state);
            // The root is stored in the config only after the state file is written, so
            // ResolveGameRoot can find it next time.
            ConfigPathsStore.SetPercorso(configPath, req.Game.Id, req.Radice);
            report(100, "Fatto.");
            return state;
        }

        public static void Uninstall(GarsaZo.Core.Catalog.CatalogGame game, string statoDir,
            string radiceOverride, Action<int, string> report)
        {
            if (report == null) report = (a, b) => { };
            if (game == null) throw new ArgumentException("game");
            string statoPath = string.IsNullOrEmpty(statoDir) ? LauncherPaths.StatoDir : statoDir;
            InstallState state = InstallStateStore.TryRead(statoPath, game.Id);
            // An explicit root takes precedence over the one saved at install time.
            string radice = !string.IsNullOrEmpty(radiceOverride) ? radiceOverride : (state != null ? state.Radice : null);

            // With no state file there is nothing to restore and nothing to delete.
            if (state == null)
            {
                report(100, "Niente da rimuovere.");
                return;
            }

            // Branches are tried in order and only one runs. When the root is empty, the
            // engine-specific branches are skipped and the record-based ones below are tried
            // instead.
            string engine = (state.MotoreTipo ?? "").ToLowerInvariant();
            if (engine == "farever_slot" && !string.IsNullOrEmpty(radice))
            {
                report(40, "Ripristino res.pak...");
                FareverSlotEngine.Uninstall(radice, statoPath, state.MotoreHeaderSize, state.MotoreDataOfs);
            }
            else if (engine == "aniimo_testi" && !string.IsNullOrEmpty(radice))
            {
                report(40, "Ripristino testi Aniimo...");
                // Called with a null source and the third argument true, where Install passes
                // false.
                AniimoTestiEngine.Apply(radice, null, true, report);
            }
            else if ((engine == "copia_payload" || string.IsNullOrEmpty(engine)) &&
                     !string.IsNullOrEmpty(radice) &&
                     string.Equals(game.Id, "aniimo", StringComparison.OrdinalIgnoreCase))
            {
                report(30, "Ripristino lingue originali Aniimo...");
                // The version saved at install time wins over reading the folder now.
                string hostVersion = !string.IsNullOrEmpty(state.VersioneGioco)
                    ? state.VersioneGioco
                    : ReadGameVersion(game, radice);
                AniimoOfficialRestore.Uninstall(radice, state, hostVersion,
                    LauncherPaths.CacheDir, statoPath, report);
            }
            else if (state.Modificati != null && state.Modificati.Length > 0)
            {
                report(40, "Ripristino file...");
                // Originals are restored first, then files the install added are deleted. A failed
                // delete is swallowed so that the remaining files are still processed.
                PatchUninstall.RestoreModificati(state.Modificati, null);
                if (state.File != null)
                    foreach (PatchFileRecord f in state.File)
                        try { if (f != null && !string.IsNullOrEmpty(f.Percorso) && File.Exists(f.Percorso)) File.Delete(f.Percorso); }
                        catch { }
            }
            else if (state.File != null)
            {
                foreach (PatchFileRecord f in state.File)
                    try { if (f != null && !string.IsNullOrEmpty(f.Percorso) && File.Exists(f.Percorso)) File.Delete(f.Percorso); }
                    catch { }
            }

            // The state file is deleted whichever branch ran, so a later Install does not attempt
            // another removal.
            InstallStateStore.Delete(statoPath, game.Id);
            report(100, "Rimossa.");
        }

        /// <summary>
        /// Tries the configured root first, accepted when the game defines no probe or the probe
        /// exists there as a file or folder. Next it tries to resolve a root from inside that
        /// folder, and finally searches the disk. Returns null for a null game.
        /// </summary>
        public static string ResolveGameRoot(GarsaZo.Core.Catalog.CatalogGame game, string configPath)
        {
            if (game == null) return null;
            string fromConfig = ConfigPathsStore.GetPercorso(string.IsNullOrEmpty(configPath) ? LauncherPaths.ConfigFile : configPath, game.Id);
            if (!string.IsNullOrEmpty(fromConfig) && Directory.Exists(fromConfig) &&
                (string.IsNullOrEmpty(game.Sonda) || File.Exists(Path.Combine(fromConfig, game.Sonda)) ||
                 Directory.Exists(Path.Combine(fromConfig, game.Sonda))))
                return fromConfig;
            if (!string.IsNullOrEmpty(fromConfig) && Directory.Exists(fromConfig))
            {
                string direct = GameFinder.ResolveRootWithSonda(fromConfig, game.Sonda);
                if (!string.IsNullOrEmpty(direct)) return direct;
            }
            return GameFinder.FindOnDisk(game.Sonda, game.PercorsiNoti, game.CartellaFiltro);
        }

        /// <summary>
        /// Returns false with a message instead of throwing, both when no executable is found and
        /// when starting it fails.
        /// </summary>
        public static bool TryLaunch(GarsaZo.Core.Catalog.CatalogGame game, string radice, out string error)
        {
            error = null;
            if (game == null || string.IsNullOrEmpty(radice))
            {
                error = "Cartella del gioco non impostata.";
                return false;
            }
            string exe = ExeLocator.FindGameExecutable(radice, game.Eseguibile, game.Processo);
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                error = "Non trovo l'eseguibile del gioco in " + radice;
                return false;
            }
            try
            {
                // Shell execution with the game root as working folder starts the executable as if
                // opened from Explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = radice,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// A version is read only when the catalog type is "file", compared case-insensitively;
        /// every other type gives null.
        /// </summary>
        private static string ReadGameVersion(GarsaZo.Core.Catalog.CatalogGame game, string radice)
        {
            if (game == null) return null;
            if (!string.Equals(game.VersioneGiocoTipo, "file", StringComparison.OrdinalIgnoreCase)) return null;
            return GameVersionReader.ReadFromFile(radice, game.VersioneGiocoPercorso, game.VersioneGiocoCerca);
        }

        /// <summary>
        /// Null arrays count as empty and null entries are dropped; a new array is always returned.
        /// </summary>
        private static PatchFileRecord[] Concat(PatchFileRecord[] a, PatchFileRecord[] b)
        {
            List<PatchFileRecord> v = new List<PatchFileRecord>();
            if (a != null) foreach (PatchFileRecord x in a) { if (x != null) v.Add(x); }
            if (b != null) foreach (PatchFileRecord x in b) { if (x != null) v.Add(x); }
            return v.ToArray();
        }
    }

    public sealed class IntegrityCounts
    {
        public int Mancanti { get; set; }
        public int Alterati { get; set; }
    }
}
