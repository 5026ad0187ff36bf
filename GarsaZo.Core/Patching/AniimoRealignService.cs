/*
 * Checks whether Aniimo or its PC-Launcher is running and, when nothing blocks it, realigns the
 * installed translation locally. The path is: read the game version, run AniimoLuaSync.Sync, then
 * update the stored InstallState with the version, root folder, language version and merged file
 * records. TryLocal reports expected failures through RealignResult rather than throwing, and
 * flags UsedFullReinstall when the base Lua files or the install record are missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Games;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Ok is true only on the success path. Every TryLocal return sets Messaggio.
    /// </summary>
    public sealed class RealignResult
    {
        public bool Ok { get; set; }
        public bool UsedFullReinstall { get; set; }
        public string Messaggio { get; set; }
    }

    /// <summary>
    /// Allineamento veloce senza cartella patch su disco.
    /// </summary>
    public static class AniimoRealignService
    {
        /// <summary>
        /// Checks the catalog process name and "PC-Launcher". Any matching process that has not
        /// exited counts as running. Errors while querying are swallowed, so a process that cannot
        /// be inspected counts as not running, and a null game gives false.
        /// </summary>
        public static bool IsGameRunning(CatalogGame game)
        {
            if (game == null) return false;
            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(game.Processo)) names.Add(game.Processo);
            names.Add("PC-Launcher");
            foreach (string n in names)
            {
                try
                {
                    // GetProcessesByName expects a name without extension, so "Aniimo.exe" is
                    // reduced to "Aniimo".
                    Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(n));
                    foreach (Process p in ps)
                    {
                        try
                        {
                            if (!p.HasExited) return true;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Prova CopiaPayload locale senza patch su disco.
        /// </summary>
        public static RealignResult TryLocal(CatalogGame game, CatalogLingua lingua, string radice, Action<int, string> report)
        {
            RealignResult r = new RealignResult();
            if (report == null) report = delegate { };

            if (game == null || !PatchStatusEvaluator.IsMotoreAllinea(game, lingua))
            {
                r.Messaggio = "Allinea locale solo per Aniimo (copia_payload).";
                return r;
            }

            // Checked before any file is touched, since a running game or launcher blocks
            // realignment.
            if (IsGameRunning(game))
            {
                r.Messaggio = "Aniimo e' ancora aperto. Chiudi il gioco e il suo launcher (PC-Launcher) e riprova.";
                return r;
            }

            if (string.IsNullOrEmpty(radice) || !Directory.Exists(radice))
            {
                r.Messaggio = "Cartella di Aniimo non trovata.";
                return r;
            }

            string itA = Path.Combine(radice, "Aniimo_Data\\cvs\\res\\lua\\LuaScripts.xdf");
            string itB = Path.Combine(radice, "Aniimo_Data\\cvs\\res\\lua\\LuaScripts.xdt");
            // Both base files must exist. Without them a sync cannot realign anything, so a full
            // reinstall is flagged instead.
            if (!File.Exists(itA) || !File.Exists(itB))
            {
                r.Messaggio = "Mancano i file IT base (xdf/xdt). Serve reinstallare la traduzione.";
                r.UsedFullReinstall = true;
                return r;
            }

            report(10, "Allineo le copie Lua alla build del gioco...");
            // An unreadable version becomes "", which is passed to Sync and stored, and the final
            // message then says "attuale".
            string versione = GameVersionReader.ReadFromFile(radice, game.VersioneGiocoPercorso, game.VersioneGiocoCerca) ?? "";
            // Sync runs before the install record is read, so files are realigned even when the
            // method then reports that an install is needed.
            CopiaPayloadResult sync = AniimoLuaSync.Sync(radice, versione, LauncherPaths.StatoDir);

            report(70, "Aggiorno il registro di installazione...");
            InstallState st = InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id);
            if (st == null)
            {
                r.Messaggio = "Nessuna installazione registrata: serve installare prima.";
                r.UsedFullReinstall = true;
                return r;
            }

            st.VersioneGioco = versione;
            st.Radice = radice;
            if (lingua != null && !string.IsNullOrEmpty(lingua.Versione))
                st.Versione = lingua.Versione;

            // Records are merged only when the sync reported some, so an empty or null result
            // keeps the stored lists as they are.
            if (sync != null && sync.Modificati != null && sync.Modificati.Length > 0)
                st.Modificati = MergeRecords(st.Modificati, sync.Modificati);
            if (sync != null && sync.File != null && sync.File.Length > 0)
                st.File = MergeRecords(st.File, sync.File);

            InstallStateStore.Write(LauncherPaths.StatoDir, st);
            report(100, "Traduzione riallineata alla build " + (string.IsNullOrEmpty(versione) ? "attuale" : versione) + ".");

            r.Ok = true;
            r.Messaggio = "Riallineamento locale completato.";
            return r;
        }

        /// <summary>
        /// Keys on Percorso, ignoring case. Records from b replace those from a with the same path,
        /// and records with no path are dropped. For example, a = {X old, Y} and b = {x new} gives
        /// {x new, Y}.
        /// </summary>
        private static PatchFileRecord[] MergeRecords(PatchFileRecord[] a, PatchFileRecord[] b)
        {
            Dictionary<string, PatchFileRecord> map = new Dictionary<string, PatchFileRecord>(StringComparer.OrdinalIgnoreCase);
            if (a != null)
            {
                foreach (PatchFileRecord r in a)
                {
                    if (r != null && !string.IsNullOrEmpty(r.Percorso))
                        map[r.Percorso] = r;
                }
            }
            if (b != null)
            {
                foreach (PatchFileRecord r in b)
                {
                    if (r != null && !string.IsNullOrEmpty(r.Percorso))
                        map[r.Percorso] = r;
                }
            }
            List<PatchFileRecord> list = new List<PatchFileRecord>();
            foreach (KeyValuePair<string, PatchFileRecord> kv in map)
                list.Add(kv.Value);
            return list.ToArray();
        }
    }
}
