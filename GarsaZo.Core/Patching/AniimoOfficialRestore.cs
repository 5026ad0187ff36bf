/*
 * Restores an Aniimo install to its official files. Find looks for a backups folder in the game's
 * own aniimo_it_patch folder first. It then tries each aniimo work folder in the cache, checking
 * the extracted package before its zip files, and returns the first backup that has a Lua folder.
 * Uninstall copies that backup's Lua and resource files back, then replays the install-time
 * backups recorded in InstallState. It then restores or deletes every Compress_fr_FR.bin copy,
 * resyncs StreamingAssets, and deletes the version markers, counting results in a Result. A backup
 * taken from a zip sits in a temp folder, which Uninstall deletes in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Ripristino gioco Aniimo allo stato ufficiale usando backup/<versione> del pacchetto patch.
    /// </summary>
    public static class AniimoOfficialRestore
    {
        /// <summary>
        /// Paths of a found backup. LuaDir is always set when one is returned. ResourcesDir and
        /// OfficialFrBin are null when those files are missing, and TempRoot is set only for a
        /// backup extracted from a zip, which must be deleted afterwards.
        /// </summary>
        public sealed class BackupLoc
        {
            public string LuaDir { get; set; }
            public string ResourcesDir { get; set; }
            public string OfficialFrBin { get; set; }
            public string TempRoot { get; set; }
        }

        /// <summary>
        /// Counters filled by Uninstall: files copied back, files deleted, and copies or deletions
        /// that threw and were passed over.
        /// </summary>
        public sealed class Result
        {
            public int Ripristinati { get; set; }
            public int Rimossi { get; set; }
            public int Saltati { get; set; }
        }

        /// <summary>
        /// The first source that yields a backup wins, in this order: the game folder, then for
        /// each cache work folder its extracted package and then its zips. A null radice becomes an
        /// empty path, so the first lookup is relative. Returns null when nothing matches or
        /// cacheDir is missing.
        /// </summary>
        public static BackupLoc Find(string radice, string versioneGioco, string cacheDir)
        {
            string local = Path.Combine(radice ?? "", "aniimo_it_patch");
            BackupLoc fromLocal = FindUnderToolRoot(local, versioneGioco);
            if (fromLocal != null) return fromLocal;

            if (string.IsNullOrEmpty(cacheDir) || !Directory.Exists(cacheDir))
                return null;

            foreach (string ddir in EnumerateAniimoWorkDirs(cacheDir))
            {
                string tool = Path.Combine(PatchPackageStage.ExtractDir(ddir), "aniimo_it_patch");
                BackupLoc fromDl = FindUnderToolRoot(tool, versioneGioco);
                if (fromDl != null) return fromDl;

                foreach (string zip in Directory.GetFiles(ddir, "*.zip"))
                {
                    // On a match the backup lives in a new temp folder named in TempRoot. A zip
                    // with no usable backup has already had its temp folder deleted.
                    BackupLoc fromZip = TryExtractFromZip(zip, versioneGioco);
                    if (fromZip != null) return fromZip;
                }
            }

            return null;
        }

        /// <summary>
        /// Progress is reported at 35, 55, 70 and 85. A missing game folder throws before anything
        /// is touched. Copy errors in the official Lua and resource steps are not caught, so they
        /// abort the uninstall after the temp folder is cleaned up. Failures in later steps are
        /// counted as skipped instead.
        /// </summary>
        public static Result Uninstall(string radice, InstallState inst, string versioneGioco, string cacheDir, string statoDir, Action<int, string> report)
        {
            // A null callback becomes a no-op, so the report calls below need no null checks.
            if (report == null) report = delegate { };
            if (string.IsNullOrEmpty(radice) || !Directory.Exists(radice))
                throw new DirectoryNotFoundException("Cartella di Aniimo non trovata.");

            Result result = new Result();
            // Find runs before the try, so any temp folder it extracted is removed by the finally,
            // whatever fails afterwards.
            BackupLoc bk = Find(radice, versioneGioco, cacheDir);
            try
            {
                report(35, "Ripristino lingue originali...");
                if (bk != null && !string.IsNullOrEmpty(bk.LuaDir))
                {
                    // Lua files go back under Aniimo_Data\cvs\res\lua. A file the backup lacks is
                    // skipped without being counted.
                    string luaDest = Path.Combine(radice, "Aniimo_Data\\cvs\\res\\lua");
                    if (!Directory.Exists(luaDest)) Directory.CreateDirectory(luaDest);

                    foreach (string name in new[] { "LuaScripts.xdf", "LuaScripts.xdt", "LuaCacheVer.txt" })
                    {
                        string src = Path.Combine(bk.LuaDir, name);
                        if (!File.Exists(src)) continue;
                        FileRetry.CopyWithRetry(src, Path.Combine(luaDest, name), 8);
                        result.Ripristinati++;
                    }

                    // The resource files go straight into Aniimo_Data, not into the cvs tree, and
                    // only when the backup has a resources folder.
                    if (!string.IsNullOrEmpty(bk.ResourcesDir) && Directory.Exists(bk.ResourcesDir))
                    {
                        foreach (string name in new[] { "resources.assets", "resources.assets.resS" })
                        {
                            string src = Path.Combine(bk.ResourcesDir, name);
                            if (!File.Exists(src)) continue;
                            string dst = Path.Combine(radice, "Aniimo_Data", name);
                            FileRetry.CopyWithRetry(src, dst, 8);
                            result.Ripristinati++;
                        }
                    }
                }

                // Entries with no target, no backup path or no backup file on disk are skipped
                // without being counted. A copy that throws counts as skipped and the loop goes
                // on.
                if (inst != null && inst.Modificati != null)
                {
                    report(55, "Ripristino backup installazione...");
                    foreach (PatchFileRecord pr in inst.Modificati)
                    {
                        if (pr == null || string.IsNullOrEmpty(pr.Percorso) || string.IsNullOrEmpty(pr.Backup))
                            continue;
                        if (!File.Exists(pr.Backup)) continue;
                        string rel = pr.Relativo ?? "";
                        // When an official backup was found, the core files it holds have
                        // already been restored from it, so their install-time backups are not
                        // copied over them.
                        if (bk != null && LooksOfficialCore(rel) && OfficialHolds(bk, rel)) continue;
                        try
                        {
                            FileRetry.CopyWithRetry(pr.Backup, pr.Percorso, 8);
                            result.Ripristinati++;
                        }
                        catch
                        {
                            result.Saltati++;
                        }
                    }
                }

                report(70, "Ripristino testi FR ufficiali...");
                // Prefers the backup's official FR file and falls back to the one in the game's
                // aniimo_it_patch folder. When neither exists, RestoreOrRemoveCompress deletes the
                // targets instead.
                string frOff = bk != null ? bk.OfficialFrBin : null;
                if (string.IsNullOrEmpty(frOff) || !File.Exists(frOff))
                    frOff = Path.Combine(radice, "aniimo_it_patch\\data\\official_fr\\Compress_fr_FR.bin");
                RestoreOrRemoveCompress(radice, versioneGioco, frOff, result);

                report(85, "Allineo copie StreamingAssets...");
                try
                {
                    AniimoLuaSync.Sync(radice, versioneGioco, statoDir);
                }
                catch
                {
                    // non bloccante in uninstall
                }

                // Both the marker in the game root and the older one inside aniimo_it_patch are
                // deleted. A failed delete counts as skipped and does not stop the uninstall.
                string marker = Path.Combine(radice, ".aniimo_it_version.json");
                if (File.Exists(marker)) { TryDelete(marker, result); }
                string legacy = Path.Combine(radice, "aniimo_it_patch\\version.json");
                if (File.Exists(legacy)) { TryDelete(legacy, result); }

                // Throws only when no backup was found and nothing was copied back. A Compress
                // copy from the fallback FR file counts as a copy and so avoids this error. Steps
                // already done are not undone.
                if (result.Ripristinati == 0 && bk == null)
                    throw new InvalidOperationException("Non trovo i backup ufficiali del gioco (aniimo_it_patch\\backups nel pacchetto). " +
                        "Premi Allinea traduzione o reinstalla la patch dal launcher, poi riprova Rimuovi.");
            }
            finally
            {
                // Does nothing when no backup was found or it did not come from a zip.
                CleanupTemp(bk);
            }

            return result;
        }

        /// <summary>
        /// Case-insensitive substring test anywhere in the path, so "resources.assets" also matches
        /// "resources.assets.resS". Null or empty gives false.
        /// </summary>
        private static bool LooksOfficialCore(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            return rel.IndexOf("LuaScripts.xdf", StringComparison.OrdinalIgnoreCase) >= 0
                || rel.IndexOf("LuaScripts.xdt", StringComparison.OrdinalIgnoreCase) >= 0
                || rel.IndexOf("LuaCacheVer.txt", StringComparison.OrdinalIgnoreCase) >= 0
                || rel.IndexOf("resources.assets", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the official backup holds the core file rel names: resources in ResourcesDir,
        /// the Lua files in LuaDir.
        /// </summary>
        private static bool OfficialHolds(BackupLoc bk, string rel)
        {
            // Takes the name after the last slash or backslash. With neither, LastIndexOfAny gives
            // -1 and +1 gives 0, so the whole string is kept; for example,
            // "Aniimo_Data\resources.assets.resS" gives "resources.assets.resS".
            string name = rel.Substring(rel.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            // Names starting with resources.assets are looked up in ResourcesDir, and every other
            // core name in LuaDir. A null folder means the backup does not hold the file.
            string dir = name.StartsWith("resources.assets", StringComparison.OrdinalIgnoreCase) ? bk.ResourcesDir : bk.LuaDir;
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, name));
        }

        /// <summary>
        /// Targets are the two fixed I18N copies plus a patchv2 ver\&lt;build&gt; copy when a build
        /// folder is known for the version. With an official FR file every target is overwritten
        /// with it; without one every target is deleted. A target whose copy throws is deleted
        /// instead.
        /// </summary>
        private static void RestoreOrRemoveCompress(string radice, string versioneGioco, string frOff, Result result)
        {
            List<string> targets = new List<string>
            {
                Path.Combine(radice, "Aniimo_Data\\cvs\\res\\lua\\LuaScripts\\Data\\I18N\\Compress_fr_FR.bin"),
                Path.Combine(radice, "Aniimo_Data\\StreamingAssets\\cvs\\res\\lua\\LuaScripts\\Data\\I18N\\Compress_fr_FR.bin")
            };
            string build = AniimoLuaSync.GetBuildFolderFromVersion(versioneGioco);
            if (!string.IsNullOrEmpty(build))
                targets.Add(Path.Combine(radice, "Aniimo_Data\\cvs\\res\\patchv2\\lua\\ver", build, "LuaScripts\\Data\\I18N\\Compress_fr_FR.bin"));

            bool canCopy = !string.IsNullOrEmpty(frOff) && File.Exists(frOff);
            // Skips a path already handled, compared case-insensitively.
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dst in targets)
            {
                if (string.IsNullOrEmpty(dst)) continue;
                if (!done.Add(dst)) continue;
                if (canCopy)
                {
                    try
                    {
                        string di = Path.GetDirectoryName(dst);
                        // Creates the I18N folder when absent, so the copy can land in a tree the
                        // game has not created yet.
                        if (!string.IsNullOrEmpty(di) && !Directory.Exists(di)) Directory.CreateDirectory(di);
                        FileRetry.CopyWithRetry(frOff, dst, 8);
                        result.Ripristinati++;
                    }
                    catch
                    {
                        TryDelete(dst, result);
                    }
                }
                else
                {
                    TryDelete(dst, result);
                }
            }
        }

        /// <summary>
        /// A file that is already gone is a no-op and counts as nothing. Only a delete that throws
        /// counts as skipped.
        /// </summary>
        private static void TryDelete(string path, Result result)
        {
            if (!File.Exists(path)) return;
            try
            {
                File.Delete(path);
                result.Rimossi++;
            }
            catch
            {
                result.Saltati++;
            }
        }

        /// <summary>
        /// Yields direct subfolders named "aniimo" or starting with "aniimo_", ignoring case. For
        /// example, "Aniimo_1.0.5" matches and "aniimoX" does not.
        /// </summary>
        private static IEnumerable<string> EnumerateAniimoWorkDirs(string cacheDir)
        {
            foreach (string dir in Directory.GetDirectories(cacheDir))
            {
                string name = Path.GetFileName(dir) ?? "";
                if (name.StartsWith("aniimo_", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "aniimo", StringComparison.OrdinalIgnoreCase))
                    yield return dir;
            }
        }

        /// <summary>
        /// Needs a backups folder under toolRoot. Candidates are the exact version folder and any
        /// folder whose name contains the version. With no version or no match, the last folder in
        /// case-insensitive ordinal order is used: of "1.0.10" and "1.0.9" that is "1.0.9", because
        /// '9' sorts after '1'. The first candidate with a Lua folder wins, and candidates without
        /// LuaScripts.xdf are passed over.
        /// </summary>
        private static BackupLoc FindUnderToolRoot(string toolRoot, string versioneGioco)
        {
            if (string.IsNullOrEmpty(toolRoot) || !Directory.Exists(toolRoot)) return null;
            string backups = Path.Combine(toolRoot, "backups");
            if (!Directory.Exists(backups)) return null;

            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(versioneGioco))
            {
                string exact = Path.Combine(backups, versioneGioco);
                if (Directory.Exists(exact)) candidates.Add(exact);

                // Strips a leading "1.0.": "1.0.5" gives "5", while "2.3.1" stays as it is.
                string needleShort = versioneGioco.StartsWith("1.0.", StringComparison.Ordinal)
                    ? versioneGioco.Substring(4)
                    : versioneGioco;

                // The short version, with or without "1.0.", counts only where no other digit
                // or dot touches it, so "1.0.15" or "2.5" is not taken for "1.0.5".
                foreach (string dir in Directory.GetDirectories(backups))
                {
                    string name = Path.GetFileName(dir) ?? "";
                    if (string.Equals(name, versioneGioco, StringComparison.OrdinalIgnoreCase) ||
                        Regex.IsMatch(name, "(?<![\\d.])(1\\.0\\.)?" + Regex.Escape(needleShort) + "(?![\\d.])") ||
                        string.Equals(name, "1.0." + needleShort, StringComparison.OrdinalIgnoreCase))
                        candidates.Add(dir);
                }
            }

            if (candidates.Count == 0)
            {
                // Fallback for when no version is known or no folder matched it.
                string[] dirs = Directory.GetDirectories(backups);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                if (dirs.Length > 0) candidates.Add(dirs[dirs.Length - 1]);
            }

            // The exact folder is added both above and again in the loop, so Unique keeps a single
            // copy while keeping the order.
            foreach (string bdir in Unique(candidates))
            {
                string luaDir = FindLuaDir(bdir);
                if (luaDir == null) continue;
                // Resources are looked for first in the version folder, then beside the Lua
                // folder, then in backups\resources. If none exists, ResourcesDir stays null.
                string res = Path.Combine(bdir, "resources");
                if (!Directory.Exists(res))
                    res = Path.Combine(Path.GetDirectoryName(luaDir) ?? bdir, "resources");
                if (!Directory.Exists(res))
                    res = Path.Combine(Path.GetDirectoryName(bdir) ?? backups, "resources");
                // The official FR file is taken from toolRoot's data folder whichever version
                // folder was chosen.
                string fr = Path.Combine(toolRoot, "data\\official_fr\\Compress_fr_FR.bin");
                return new BackupLoc
                {
                    LuaDir = luaDir,
                    ResourcesDir = Directory.Exists(res) ? res : null,
                    OfficialFrBin = File.Exists(fr) ? fr : null
                };
            }

            return null;
        }

        /// <summary>
        /// Returns the version folder itself when it holds LuaScripts.xdf. Otherwise it returns the
        /// most recently written direct subfolder that holds it. Deeper folders are not searched,
        /// and null means there is no Lua backup.
        /// </summary>
        private static string FindLuaDir(string verDir)
        {
            string direct = Path.Combine(verDir, "LuaScripts.xdf");
            if (File.Exists(direct)) return verDir;

            string[] subs = Directory.GetDirectories(verDir);
            // Comparing y with x sorts by last-write time in descending order, so the newest
            // subfolder is tried first.
            Array.Sort(subs, (x, y) => Directory.GetLastWriteTimeUtc(y).CompareTo(Directory.GetLastWriteTimeUtc(x)));
            foreach (string sub in subs)
            {
                if (File.Exists(Path.Combine(sub, "LuaScripts.xdf")))
                    return sub;
            }
            return null;
        }

        /// <summary>
        /// Extracts only entries under aniimo_it_patch\backups\ or
        /// aniimo_it_patch\data\official_fr\, rebased at their aniimo_it_patch segment. For
        /// example, "pkg/aniimo_it_patch/backups/1.0.5/LuaScripts.xdf" becomes
        /// tmp\aniimo_it_patch\backups\1.0.5\LuaScripts.xdf. Every null return, including one
        /// caused by an exception, deletes the temp folder first.
        /// </summary>
        private static BackupLoc TryExtractFromZip(string zipPath, string versioneGioco)
        {
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return null;

            string tmp = Path.Combine(Path.GetTempPath(), "itapatch-aniimo-restore-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                // The trailing separator makes the prefix test reject sibling paths such as the
                // temp name followed by extra characters.
                string tmpBase = Path.GetFullPath(tmp).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                bool any = false;
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Names ending in "/" are directory entries and carry no data.
                        if (entry == null || string.IsNullOrEmpty(entry.FullName) || entry.FullName.EndsWith("/"))
                            continue;
                        string rel = entry.FullName.Replace('/', '\\');
                        if (rel.IndexOf("aniimo_it_patch\\backups\\", StringComparison.OrdinalIgnoreCase) < 0 &&
                            rel.IndexOf("aniimo_it_patch\\data\\official_fr\\", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Cuts at the first aniimo_it_patch segment, so any wrapper folders in
                        // front of it in the zip are dropped.
                        int cut = rel.IndexOf("aniimo_it_patch", StringComparison.OrdinalIgnoreCase);
                        if (cut < 0) continue;
                        string sub = rel.Substring(cut);
                        // An entry whose resolved path leaves the temp folder, for example through
                        // "..", is skipped.
                        string dest = Path.GetFullPath(Path.Combine(tmp, sub));
                        if (!dest.StartsWith(tmpBase, StringComparison.OrdinalIgnoreCase)) continue;
                        string di = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(di) && !Directory.Exists(di)) Directory.CreateDirectory(di);
                        entry.ExtractToFile(dest, true);
                        any = true;
                    }
                }

                // A zip with no backup or official FR entries yields nothing, so its empty temp
                // folder is removed.
                if (!any)
                {
                    try { Directory.Delete(tmp, true); } catch { }
                    return null;
                }

                string toolRoot = Path.Combine(tmp, "aniimo_it_patch");
                BackupLoc loc = FindUnderToolRoot(toolRoot, versioneGioco);
                if (loc == null)
                {
                    try { Directory.Delete(tmp, true); } catch { }
                    return null;
                }
                loc.TempRoot = tmp;
                return loc;
            }
            catch
            {
                try { Directory.Delete(tmp, true); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Drops null or empty strings and later case-insensitive repeats, keeping the first one in
        /// its original order.
        /// </summary>
        private static IEnumerable<string> Unique(IEnumerable<string> items)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in items)
            {
                if (string.IsNullOrEmpty(s)) continue;
                if (seen.Add(s)) yield return s;
            }
        }

        /// <summary>
        /// Delete failures are ignored, so cleanup never masks the outcome of Uninstall.
        /// </summary>
        private static void CleanupTemp(BackupLoc bk)
        {
            if (bk == null || string.IsNullOrEmpty(bk.TempRoot)) return;
            try { Directory.Delete(bk.TempRoot, true); } catch { }
        }
    }
}
