/*
 * Inspects the game folder before installing. FindAltraTraduzione lists patch paks in the probe
 * folder that belong neither to the selected language, nor to the local install record, nor to the
 * original game. FindPatchPrecedente looks for the marker files of a translation installed by
 * hand. BuildWarningMessage merges both results into one Italian warning, or returns null when
 * there is nothing to report.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>Controlli che girano prima di toccare la cartella del gioco: altra traduzione gia' presente, patch precedente lasciata a mano. Il chiamante decide se avvisare.</summary>
    public static class PreInstallChecks
    {
        public static string[] FindAltraTraduzione(CatalogGame game, CatalogLingua lingua, string radice)
        {
            // Without a root, or without a probe subfolder declared by the game, there is nothing
            // to inspect, so an empty array is returned rather than null.
            if (game == null || string.IsNullOrEmpty(radice) || string.IsNullOrEmpty(game.Sonda)) return new string[0];
            string cartella = Path.Combine(radice, game.Sonda);
            if (!Directory.Exists(cartella)) return new string[0];
            // Names are compared without their folder and case-insensitively, so any file named
            // like an expected, modified or recorded file counts as ours wherever it lives.
            HashSet<string> mie = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddNames(mie, lingua != null ? lingua.FileAttesi : null);
            AddNames(mie, lingua != null ? lingua.ModificaEsistenti : null);
            InstallState locale = InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id);
            if (locale != null) { AddRecordNames(mie, locale.File); AddRecordNames(mie, locale.Modificati); }
            // PakOriginali entries are wildcard patterns matched by MatchLike.
            string[] originali = game.PakOriginali ?? new string[0];
            List<string> altre = new List<string>();
            // GetFiles without a search option looks only in the probe folder itself, not in its
            // subfolders; the result holds full paths.
            foreach (string f in Directory.GetFiles(cartella, "*_P.pak"))
            {
                string n = Path.GetFileName(f);
                if (mie.Contains(n)) continue;
                bool orig = false;
                foreach (string pat in originali)
                {
                    if (string.IsNullOrEmpty(pat)) continue;
                    if (MatchLike(n, pat)) { orig = true; break; }
                }
                if (!orig) altre.Add(f);
            }
            return altre.ToArray();
        }

        /// <summary>Cerca residui di una traduzione precedente lasciata a mano, tramite i file spia descritti dal gioco.</summary>
        public static PatchPrecedenteInfo FindPatchPrecedente(CatalogGame game, string radice)
        {
            // Null, not an empty result, signals that no leftover translation was found.
            if (game == null || string.IsNullOrEmpty(radice)) return null;
            if (game.PatchPrecedenteFileSpia == null || game.PatchPrecedenteFileSpia.Length == 0) return null;
            List<string> spie = new List<string>();
            foreach (string rel in game.PatchPrecedenteFileSpia)
            {
                if (string.IsNullOrEmpty(rel)) continue;
                string full = Path.Combine(radice, rel);
                if (File.Exists(full)) spie.Add(full);
            }
            if (spie.Count == 0) return null;
            string backup = null;
            if (!string.IsNullOrEmpty(game.PatchPrecedenteBackup))
            {
                string bp = Path.Combine(radice, game.PatchPrecedenteBackup);
                // The backup is reported only when the file actually exists.
                if (File.Exists(bp)) backup = bp;
            }
            return new PatchPrecedenteInfo { File = spie.ToArray(), Backup = backup, Origine = game.PatchPrecedenteDescrizione };
        }

        /// <summary>Messaggio di avviso unico da mostrare all'utente (altra traduzione e patch precedente). Ritorna null se non c'e' nulla da dire.</summary>
        public static string BuildWarningMessage(string[] altre, PatchPrecedenteInfo prec)
        {
            StringBuilder sb = new StringBuilder();
            if (altre != null && altre.Length > 0)
            {
                List<string> nomi = new List<string>();
                // At most three names are listed; with five files the list reads "a, b, c e altri
                // 2".
                for (int i = 0; i < altre.Length && i < 3; i++) nomi.Add(Path.GetFileName(altre[i]));
                string elenco = string.Join(", ", nomi.ToArray());
                if (altre.Length > 3) elenco = elenco + " e altri " + (altre.Length - 3);
                sb.Append("Nella cartella c'e' gia' un'altra traduzione (").Append(elenco).Append("). Toglila prima di continuare.");
            }
            if (prec != null)
            {
                // Two line breaks separate the second warning from the first, and only when a
                // first warning exists.
                if (sb.Length > 0) { sb.AppendLine(); sb.AppendLine(); }
                sb.Append("C'e' una vecchia traduzione installata a mano");
                if (!string.IsNullOrEmpty(prec.Origine)) sb.Append(" (").Append(prec.Origine).Append(")");
                sb.Append(": verra' sostituita.");
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static void AddNames(HashSet<string> set, string[] paths)
        {
            if (paths == null) return;
            for (int i = 0; i < paths.Length; i++)
            {
                string p = paths[i];
                if (string.IsNullOrEmpty(p)) continue;
                set.Add(Path.GetFileName(p));
            }
        }

        private static void AddRecordNames(HashSet<string> set, PatchFileRecord[] recs)
        {
            if (recs == null) return;
            for (int i = 0; i < recs.Length; i++)
            {
                PatchFileRecord r = recs[i];
                if (r == null || string.IsNullOrEmpty(r.Percorso)) continue;
                // Only the file name of each recorded path is kept.
                set.Add(Path.GetFileName(r.Percorso));
            }
        }

        private static bool MatchLike(string text, string pattern)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then mapped to .* and a single
            // dot. The anchors force a whole-name match, so pakchunk?-* becomes ^pakchunk.-.*$.
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(text, rx, RegexOptions.IgnoreCase);
        }
    }
}
