using System.IO;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>Residui di una traduzione precedente installata a mano.</summary>
    public sealed class PatchPrecedenteInfo
    {
        /// <summary>File spia di una patch precedente lasciata a mano (non registrata).</summary>
        public string[] File { get; set; }
        /// <summary>Backup opzionale lasciato dall'installazione precedente.</summary>
        public string Backup { get; set; }
        /// <summary>Nome leggibile della traduzione precedente, se noto.</summary>
        public string Origine { get; set; }
    }

    /// <summary>Ripristino dei file modificati tramite registro: ogni file torna alla copia di backup fatta all'installazione.</summary>
    public static class PatchUninstall
    {
        /// <summary>
        /// Returns how many files were put back. A record with neither its own backup nor a file
        /// under instBackupDir is left untouched and not counted.
        /// </summary>
        public static int RestoreModificati(PatchFileRecord[] modificati, string instBackupDir)
        {
            int restored = 0;
            if (modificati == null) return 0;
            for (int i = 0; i < modificati.Length; i++)
            {
                PatchFileRecord r = modificati[i];
                if (r == null) continue;
                // The backup path stored in the record is tried first. The backup folder joined
                // with the relative path is only a fallback.
                if (!string.IsNullOrEmpty(r.Backup) && File.Exists(r.Backup))
                {
                    FileRetry.CopyWithRetry(r.Backup, r.Percorso, 8);
                    restored++;
                }
                else if (!string.IsNullOrEmpty(instBackupDir) && !string.IsNullOrEmpty(r.Relativo))
                {
                    string fb = Path.Combine(instBackupDir, r.Relativo);
                    if (File.Exists(fb))
                    {
                        FileRetry.CopyWithRetry(fb, r.Percorso, 8);
                        restored++;
                    }
                }
            }
            return restored;
        }
    }
}
