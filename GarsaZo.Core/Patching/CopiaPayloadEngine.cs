/*
 * Installs a package by copying every payload file into the game root at the same relative path,
 * skipping the package's own files. Each copy goes through PatchFileOps.CopyWithRegistro, whose
 * records are collected into the result. CopyVersionMarkers separately places the package's
 * version.json in two spots under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Holds the records returned per copied file, with null records left out.
    /// </summary>
    public sealed class CopiaPayloadResult
    {
        public PatchFileRecord[] File { get; set; }
        public PatchFileRecord[] Modificati { get; set; }
    }

    public static class CopiaPayloadEngine
    {
        public static CopiaPayloadResult InstallFiles(string radice, string estratto, string statoDir,
            Action<int, string> report)
        {
            if (report == null) report = delegate(int a, string b) { };
            string payload = Path.Combine(estratto, "payload");
            // Without a payload subfolder, the extracted folder itself is the payload.
            if (!Directory.Exists(payload)) payload = estratto;
            string payloadNorm = Path.GetFullPath(payload);
            // The trailing separator keeps the prefix check from matching a sibling folder such as
            // "payload2".
            if (!payloadNorm.EndsWith(Path.DirectorySeparatorChar.ToString())) payloadNorm += Path.DirectorySeparatorChar;

            var origini = new List<string>();
            foreach (string f in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                // i file propri del pacchetto non vanno copiati nel gioco
                if (Path.GetFullPath(f).IndexOf(@"\aniimo_it_patch\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // The launcher update script is also kept out of the game folder.
                if (string.Equals(Path.GetFileName(f), "Aggiorna_Launcher.bat", StringComparison.OrdinalIgnoreCase)) continue;
                origini.Add(f);
            }

            if (origini.Count == 0)
                throw new InvalidOperationException("Nel pacchetto non c'e' nulla da copiare.");


            var fileR = new List<PatchFileRecord>();
            var modR = new List<PatchFileRecord>();
            int fatti = 0;
            foreach (string orig in origini)
            {
                fatti++;
                string completo = Path.GetFullPath(orig);
                // A file that resolves outside the payload is skipped but still counted toward
                // progress.
                if (!completo.StartsWith(payloadNorm, StringComparison.OrdinalIgnoreCase))
                    continue;
                // For example payload\Aniimo_Data\x.dat installs as radice\Aniimo_Data\x.dat.
                string relativo = completo.Substring(payloadNorm.Length);
                string dest = Path.Combine(radice, relativo);
                // Progress runs from 10 up to 90 across the files.
                report((int)(10 + 80.0 * fatti / origini.Count), "Installo " + relativo);
                var r = PatchFileOps.CopyWithRegistro(orig, dest, radice, statoDir, true);
                if (r.File != null) fileR.Add(r.File);
                if (r.Modificato != null) modR.Add(r.Modificato);
            }


            return new CopiaPayloadResult
            {
                File = fileR.ToArray(),
                Modificati = modR.ToArray()
            };
        }

        /// <summary>
        /// Copia i marker version.json nel gioco.
        /// </summary>
        public static void CopyVersionMarkers(string estratto, string radice)
        {
            string srcVer = Path.Combine(estratto, "version.json");
            // A package without version.json leaves both markers untouched.
            if (!File.Exists(srcVer)) return;
            string vdir = Path.Combine(radice, "aniimo_it_patch");
            if (!Directory.Exists(vdir)) Directory.CreateDirectory(vdir);
            // The same file is written to the aniimo_it_patch folder and as a hidden-style file at
            // the root, each with a retry count of 8.
            FileRetry.CopyWithRetry(srcVer, Path.Combine(vdir, "version.json"), 8);
            FileRetry.CopyWithRetry(srcVer, Path.Combine(radice, ".aniimo_it_version.json"), 8);
        }
    }
}
