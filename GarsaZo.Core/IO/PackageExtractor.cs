/*
 * Extracts a zip archive into a game folder after deleting that folder and all its contents, so no
 * files outside the archive are left there.
 */
using System.IO;
using System.IO.Compression;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Estrazione pacchetto zip su cartella gioco (wipe prima dell'estrazione)
    /// </summary>
    public static class PackageExtractor
    {
        /// <summary>
        /// A missing archive throws before the destination is touched. Because the delete comes
        /// first, a failed extraction leaves the folder empty or partly filled.
        /// </summary>
        public static void ExtractZip(string archivio, string destinazione)
        {
            if (string.IsNullOrEmpty(archivio) || !File.Exists(archivio))
                throw new FileNotFoundException("Archivio mancante.", archivio);
            if (Directory.Exists(destinazione))
                Directory.Delete(destinazione, true);
            Directory.CreateDirectory(destinazione);
            ZipFile.ExtractToDirectory(archivio, destinazione);
        }
    }
}
