/*
 * Overwrites game files with the files from the extracted package. Each file under payload, or
 * under the extraction root, is mapped by its relative path onto the game root. The current game
 * file is copied into a per-game backup folder first, and a fingerprint is taken after the copy.
 * The returned records feed Modificati, which restore and integrity counting read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>Sostituisce i file del gioco con quelli del pacchetto, facendo il backup degli originali (registro Modificati[]).</summary>
    public static class ReplaceAssetsEngine
    {
        public static ReplaceAssetsResult Install(string radice, string estratto, string giocoId, string statoDir, Action<int, string> report)
        {
            if (report == null) report = delegate { };
            string payload = Path.Combine(estratto, "payload");
            if (!Directory.Exists(payload)) payload = estratto;
            string[] files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories);
            if (files.Length == 0) throw new InvalidOperationException("Nel pacchetto non c'e' nulla da copiare.");
            string instBackupDir = Path.Combine(statoDir, giocoId + "_backup");
            if (!Directory.Exists(instBackupDir)) Directory.CreateDirectory(instBackupDir);
            List<PatchFileRecord> recs = new List<PatchFileRecord>();
            int n = 0;
            string srcFull = Path.GetFullPath(payload);
            // The trailing separator stops a sibling such as payload2 from passing the prefix
            // test, and it makes the relative path start without a separator.
            if (!srcFull.EndsWith(Path.DirectorySeparatorChar.ToString())) srcFull += Path.DirectorySeparatorChar;
            foreach (string src in files)
            {
                n++;
                string full = Path.GetFullPath(src);
                if (!full.StartsWith(srcFull, StringComparison.OrdinalIgnoreCase)) continue;
                string rel = full.Substring(srcFull.Length);
                string dst = Path.Combine(radice, rel);
                // Files are only replaced, never added: a payload file with no counterpart in the
                // game throws, after files from earlier iterations were already replaced.
                if (!File.Exists(dst)) throw new FileNotFoundException("Nella cartella del gioco manca " + rel + ".\nServe l'installazione completa.");
                // Progress runs from 10 to 90; with 4 files, the first one reports 10+80*1/4 = 30.
                report(10 + 80 * n / files.Length, "Sostituisco " + rel);
                // The relative path is flattened into one name, so Content\a.pak is backed up as
                // Content_a.pak.
                string bak = Path.Combine(instBackupDir, rel.Replace('\\', '_').Replace('/', '_'));
                FileRetry.CopyWithRetry(dst, bak, 8);
                FileRetry.CopyWithRetry(src, dst, 8);
                FileFingerprintInfo fp = FileFingerprint.Compute(dst);
                recs.Add(new PatchFileRecord { Percorso = dst, Relativo = rel, Sha256 = fp.Sha256, Dimensione = fp.Dimensione, Modificato = fp.Modificato, Backup = bak });
            }
            report(100, "Fatto.");
            return new ReplaceAssetsResult { Modificati = recs.ToArray() };
        }
    }
}
