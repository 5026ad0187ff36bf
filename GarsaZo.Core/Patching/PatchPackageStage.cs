/*
 * Builds the paths for preparing one language package: a cache folder per game and language, the
 * archive and the extraction folder inside it, and a SHA-256 check that decides whether an archive
 * already there can be reused.
 */
using System;
using System.IO;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>Primitive condivise dal percorso "copia_payload" per scaricare, verificare e predisporre il pacchetto di una lingua.</summary>
    public static class PatchPackageStage
    {
        public static string ArchivePath(string lavoroDir, string linguaUrl)
        {
            // This fallback stays when the URL is null or unparsable (the swallowed exception), or
            // when its path has no file name; a path ending in /files/it.zip yields it.zip.
            string nome = "pacchetto.zip";
            try
            {
                Uri u = new Uri(linguaUrl);
                string fromUrl = Path.GetFileName(u.AbsolutePath);
                if (!string.IsNullOrEmpty(fromUrl)) nome = fromUrl;
            }
            catch { }
            return Path.Combine(lavoroDir, nome);
        }

        public static bool IsCachedValid(string archivio, string sha256Atteso)
        {
            // Without an expected hash, an archive never counts as cached.
            if (!File.Exists(archivio) || string.IsNullOrEmpty(sha256Atteso)) return false;
            return ReleaseIntegrity.VerifySha256File(archivio, sha256Atteso);
        }

        public static void EnsureWorkDir(string lavoroDir)
        {
            if (!Directory.Exists(lavoroDir)) Directory.CreateDirectory(lavoroDir);
        }

        public static string WorkDir(string cacheDir, string giocoId, string linguaCodice)
        {
            return Path.Combine(cacheDir, giocoId + "_" + linguaCodice);
        }

        public static string ExtractDir(string lavoroDir)
        {
            return Path.Combine(lavoroDir, "estratto");
        }
    }
}
