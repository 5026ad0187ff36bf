/*
 * Injects a translated XML file into a fixed-size slot inside res.pak and undoes that injection.
 * Install finds the XML in the extracted package and copies it to res\lang. It then saves the
 * slot's current bytes to farever_slot.bak in the state folder, renames the header entry from
 * export_de.xml to export_it.xml when needed, and overwrites the slot with the padded XML.
 * Uninstall reads that same backup and writes it back at headerSize + dataOfs. Both calls must
 * therefore get the same state folder and the same headerSize and dataOfs values.
 */
using System;
using System.IO;
using System.Text;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Motore riutilizzabile: scrive le traduzioni XML in uno slot fisso dentro res.pak
    /// e rinomina la voce del file nell'intestazione.
    /// Backup/ripristino dello slot come obbligo del motore.
    /// </summary>
    public static class FareverSlotEngine
    {
        /// <summary>
        /// Returns fingerprints of the language copy and of the rewritten res.pak. The missing-file
        /// and oversize checks all throw before the language folder or res.pak is touched.
        /// </summary>
        public static FareverInstallResult Install(string radice, string estratto, string statoDir, string xmlNome,
            long headerSize, long dataOfs, int slotSize, Action<int, string> report)
        {
            if (report == null) report = (a, b) => { };
            // A null or empty name falls back to export_it.xml, the same name used for the copy
            // and the header entry.
            if (string.IsNullOrEmpty(xmlNome)) xmlNome = "export_it.xml";
            string xml = FindFileRecursive(estratto, xmlNome);
            if (xml == null) throw new FileNotFoundException("Nel pacchetto manca " + xmlNome + ".");
            string pak = Path.Combine(radice, "res.pak");
            if (!File.Exists(pak)) throw new FileNotFoundException("In questa cartella manca res.pak:\n" + radice);

            byte[] dati = File.ReadAllBytes(xml);
            // An XML of exactly slotSize bytes fits with no padding, and one byte more throws. A
            // slotSize of 0 rejects any non-empty file.
            if (dati.Length > slotSize)
                throw new InvalidOperationException(xmlNome + " e' troppo grande (" + dati.Length + " > " + slotSize + ").");

            report(20, "Copio i testi italiani...");
            string lang = Path.Combine(radice, "res", "lang");
            if (!Directory.Exists(lang)) Directory.CreateDirectory(lang);
            string copy = Path.Combine(lang, "export_it.xml");
            // The copy under res\lang overwrites any earlier one and is the file Uninstall later
            // deletes.
            File.Copy(xml, copy, true);

            report(50, "Inietto i testi in res.pak...");
            byte[] slot = new byte[slotSize];
            Buffer.BlockCopy(dati, 0, slot, 0, dati.Length);
            // Unused bytes are filled with 10 (line feed), so the whole slot is replaced and
            // nothing of its earlier content remains. For example, slotSize 1000 and a 900-byte
            // XML give line feeds at slot indexes 900 through 999.
            for (int i = dati.Length; i < slotSize; i++) slot[i] = 10;

            // The slot starts dataOfs bytes past the end of the header. For example, headerSize
            // 4096 and dataOfs 100 place it at byte 4196.
            long offset = headerSize + dataOfs;
            string backup = Path.Combine(statoDir, "farever_slot.bak");
            if (!Directory.Exists(statoDir)) Directory.CreateDirectory(statoDir);

            // FileShare.None keeps other processes from opening res.pak while the header and slot
            // are rewritten.
            using (FileStream fs = File.Open(pak, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                byte[] header = new byte[headerSize];
                // A single Read that returns fewer than headerSize bytes is treated as a truncated
                // file, before anything is written.
                if (fs.Read(header, 0, header.Length) != headerSize)
                    throw new InvalidOperationException("Header res.pak troppo corto.");
                fs.Position = offset;
                byte[] originale = new byte[slotSize];
                if (fs.Read(originale, 0, slotSize) != slotSize)
                    throw new InvalidOperationException("Slot res.pak troppo corto.");
                // The original slot is saved before any byte of res.pak changes, replacing any
                // earlier backup at the same path.
                File.WriteAllBytes(backup, originale);

                // Both names are searched with a carriage return byte in front of them, the same
                // "\r" prefix that Uninstall searches for.
                string nomeNuovo = Encoding.ASCII.GetString(new byte[] { 13 }) + "export_it.xml";
                string nomeVecchio = Encoding.ASCII.GetString(new byte[] { 13 }) + "export_de.xml";
                // ISO-8859-1 maps each byte to exactly one char, so an index found in this string
                // is also the byte offset inside header.
                string testo = Encoding.GetEncoding("ISO-8859-1").GetString(header);
                int pos = testo.IndexOf(nomeNuovo, StringComparison.Ordinal);
                // When the Italian name is already present, the header is not rewritten. When
                // neither name is found, only the slot is written.
                if (pos < 0)
                {
                    pos = testo.IndexOf(nomeVecchio, StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        byte[] nuovo = Encoding.ASCII.GetBytes("export_it.xml");
                        // pos + 1 skips the carriage return. Both names are 13 bytes long, so the
                        // in-place rewrite leaves every other header byte where it was.
                        Buffer.BlockCopy(nuovo, 0, header, pos + 1, nuovo.Length);
                        fs.Position = 0;
                        fs.Write(header, 0, header.Length);
                    }
                }
                fs.Position = offset;
                fs.Write(slot, 0, slot.Length);
            }

            // Fingerprints are taken after the using block has closed the stream, so the hash of
            // res.pak covers the bytes just written.
            FileFingerprintInfo pakFp = FileFingerprint.Compute(pak);
            FileFingerprintInfo xmlFp = FileFingerprint.Compute(copy);
            report(100, "Fatto.");
            return new FareverInstallResult
            {
                SlotBackupPath = backup,
                XmlFile = new PatchFileRecord
                {
                    Percorso = copy,
                    Relativo = "res\\lang\\export_it.xml",
                    Sha256 = xmlFp.Sha256,
                    Dimensione = xmlFp.Dimensione,
                    Modificato = xmlFp.Modificato
                },
                PakModificato = new PatchFileRecord
                {
                    Percorso = pak,
                    Relativo = "res.pak",
                    Sha256 = pakFp.Sha256,
                    Dimensione = pakFp.Dimensione,
                    Modificato = pakFp.Modificato
                }
            };
        }

        /// <summary>
        /// Writes the backup back at the same offset, and the backup's length sets how many bytes
        /// are restored. The header entry that Install renamed to export_it.xml gets its
        /// export_de.xml name back. res.pak is left alone when either file is missing.
        /// </summary>
        public static UninstallCounts Uninstall(string radice, string statoDir, long headerSize, long dataOfs)
        {
            UninstallCounts r = new UninstallCounts();
            string pak = Path.Combine(radice, "res.pak");
            string backup = Path.Combine(statoDir, "farever_slot.bak");
            if (File.Exists(pak) && File.Exists(backup))
            {
                byte[] slot = File.ReadAllBytes(backup);
                using (FileStream fs = File.Open(pak, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    byte[] header = new byte[headerSize];
                    int letti = fs.Read(header, 0, header.Length);
                    // Only the letti bytes actually read are decoded, so a res.pak shorter than
                    // headerSize is searched only over its real content.
                    int pos = Encoding.GetEncoding("ISO-8859-1").GetString(header, 0, letti).IndexOf("\rexport_it.xml", StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        byte[] vecchio = Encoding.ASCII.GetBytes("export_de.xml");
                        // pos is a byte offset in the file, because the header was read from
                        // position 0 with a one-byte-per-char encoding, and pos + 1 is the first
                        // letter of the name.
                        fs.Position = pos + 1;
                        fs.Write(vecchio, 0, vecchio.Length);
                    }
                    fs.Position = headerSize + dataOfs;
                    fs.Write(slot, 0, slot.Length);
                }
                // Ripristinati is 1 only when the slot was written back. Rimossi is 1 only when
                // the language copy existed and was deleted.
                r.Ripristinati = 1;
            }
            string fileLang = Path.Combine(radice, "res", "lang", "export_it.xml");
            if (File.Exists(fileLang)) { File.Delete(fileLang); r.Rimossi = 1; }
            return r;
        }

        /// <summary>
        /// Returns the first match that Directory.GetFiles yields across all subfolders, or null
        /// when the root is missing or nothing matches.
        /// </summary>
        private static string FindFileRecursive(string root, string fileName)
        {
            if (!Directory.Exists(root)) return null;
            foreach (string f in Directory.GetFiles(root, fileName, SearchOption.AllDirectories))
                return f;
            return null;
        }
    }
}
