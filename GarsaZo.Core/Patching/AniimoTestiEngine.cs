/*
 * Installs a translation into the game by rewriting the game's Lua text archives so that the es_ES
 * text-map and packed-text entries hold the translated text, or the English text when soloInglese
 * is set. Apply finds the archives under the game root and reads the English and Spanish tables
 * from the first one. NewSlot builds one replacement map and blob, and WriteArchivio rewrites
 * every archive into a temporary folder, producing a matching .xdt index for each. Apply then
 * copies the results back, checks each .xdf by MD5 and refreshes any unpacked cache and
 * LuaCacheVer.txt. Finally UpdateManifest rewrites md5list.txt and verlist.txt from the per-file
 * MD5 and size collected during the rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    public static class AniimoTestiEngine
    {
        /// <summary>
        /// Candidate archive folders relative to the game root, checked in this order. The first
        /// one that holds both files becomes archivi[0], which supplies the source texts for every
        /// archive.
        /// </summary>
        private static readonly string[] LuaRel = {
            @"Aniimo_Data\cvs\res\lua",
            @"Aniimo_Data\StreamingAssets\cvs\res\lua",
            @"worldx_Data\StreamingAssets\cvs\res\lua",
        };
        /// <summary>
        /// Entry names inside the .xdf zip, formatted with a language code such as "en" or "es_ES".
        /// They are both read and used as replacement keys, so they must match an entry's FullName
        /// exactly, case included.
        /// </summary>
        private const string MappaFmt = "xfs/luascripts/Data/I18N/NewTextMap_{0}.json";
        private const string TestiFmt = "xfs/luascripts/Data/I18N/Compress_{0}.bin";

        /// <summary>Scrive la traduzione nei punti che Aniimo guarda davvero.</summary>
        public static AniimoApplyResult Apply(string radice, string pacchetto, bool soloInglese,
            Action<int, string> report)
        {
            // A no-op callback lets every later progress call skip a null check.
            if (report == null) report = delegate(int a, string b) { };
            var archivi = GetArchivi(radice);
            if (archivi.Count == 0)
                throw new InvalidOperationException(
                    "Non trovo gli archivi di testo di Aniimo (LuaScripts.xdf) in " + radice +
                    ". Premi Cambia e indica la cartella del gioco.");

            report(5, "Leggo i testi del gioco...");
            AniimoLingua inglese;
            AniimoLingua spagnolo;
            // Only the first archive found is read. Every archive later receives the same slot
            // built from it.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(archivi[0].Xdf))
            {
                // English supplies the entries. Spanish contributes only its header bytes, since
                // the rebuilt text goes into the es_ES slot. A missing entry throws
                // FileNotFoundException.
                inglese = ReadLingua(zip, "en");
                spagnolo = ReadLingua(zip, "es_ES");
            }


            // Stays empty when soloInglese is set, so NewSlot counts every key as new and keeps
            // the English text.
            var trad = new Dictionary<string, TradEntry>(StringComparer.Ordinal);
            if (!soloInglese)
            {
                report(15, "Leggo la traduzione...");
                if (string.IsNullOrEmpty(pacchetto) || !File.Exists(pacchetto))
                    throw new FileNotFoundException("Nel pacchetto manca la traduzione Aniimo.");
                trad = ReadTraduzione(pacchetto);
            }

            report(25, "Preparo i testi italiani...");
            var slot = NewSlot(inglese.Voci, trad, spagnolo.Header, soloInglese);
            // Entries named here get the new bytes and all other entries are copied unchanged.
            // Only the two es_ES entries are replaced.
            var blobSostituti = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            blobSostituti[string.Format(MappaFmt, "es_ES")] = slot.Mappa;
            blobSostituti[string.Format(TestiFmt, "es_ES")] = slot.Testi;
            // A unique work folder per run keeps the rewritten archives apart from the game until
            // every one of them has been built. It is deleted in the finally block.
            string lavoro = Path.Combine(Path.GetTempPath(),
                "aniimo_lavoro_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lavoro);
            try
            {
                var nuovi = new List<Tuple<ArchInfo, ArchivioNuovo>>();
                // Keys are lowercase forward-slash paths, the same form UpdateManifest builds from
                // md5list.txt lines.
                var meta = new Dictionary<string, FileMeta>(StringComparer.OrdinalIgnoreCase);
                int n = 0;
                foreach (var arch in archivi)
                {
                    n++;
                    // Progress runs from 25 up to 75. With 3 archives, n=1 gives 25+50/3 = 25+16 =
                    // 41 under integer division, and n=3 gives 75.
                    report(25 + 50 * n / archivi.Count, "Riscrivo l'archivio " + n + " di " + archivi.Count + "...");
                    var nuovo = WriteArchivio(arch, blobSostituti, lavoro);
                    nuovi.Add(Tuple.Create(arch, nuovo));
                    // For example "Aniimo_Data\cvs\res\lua" becomes "aniimo_data/cvs/res/lua".
                    string relN = arch.Rel.Replace('\\', '/').ToLowerInvariant();
                    meta[relN + "/luascripts.xdf"] = new FileMeta
                        { Md5 = nuovo.Md5, Dimensione = nuovo.Dimensione };
                    // The .xdt is hashed from the temporary file WriteArchivio wrote, which is
                    // later copied over the game's file unchanged.
                    meta[relN + "/luascripts.xdt"] = new FileMeta
                        { Md5 = Md5File(nuovo.Xdt), Dimensione = new FileInfo(nuovo.Xdt).Length };
                    
                }

                // If no archive was found under the worldx_Data path, its manifest keys borrow the
                // first archive's new values. A path that was found keeps its own values, because
                // the copy only runs when the key is absent.
                string relPC = @"worldx_data/streamingassets/cvs/res/lua";
                string relC = archivi[0].Rel.Replace('\\', '/').ToLowerInvariant();
                foreach (string f in new[] { "luascripts.xdf", "luascripts.xdt" })
                {
                    string canon = relPC + "/" + f;
                    if (!meta.ContainsKey(canon))
                        meta[canon] = meta[relC + "/" + f];
                }

                report(80, "Scrivo nel gioco...");
                var modificati = new List<PatchFileRecord>();
                foreach (var c in nuovi)
                {
                    // The originals are overwritten only after every archive has been rebuilt.
                    // Re-hashing the copied .xdf detects a write that did not land and stops with
                    // a request to retry.
                    File.Copy(c.Item2.Xdf, c.Item1.Xdf, true);
                    File.Copy(c.Item2.Xdt, c.Item1.Xdt, true);
                    if (Md5File(c.Item1.Xdf) != c.Item2.Md5)
                        throw new IOException("Scrittura non riuscita su " + c.Item1.Xdf +
                            ". Ripeti l'operazione.");
                    // When an unpacked LuaScripts cache sits beside the archive, the same slot
                    // bytes are written there so the cache and the archive agree.
                    string cacheDir = Path.Combine(c.Item1.Dir, "LuaScripts\\Data\\I18N");
                    if (Directory.Exists(cacheDir))
                    {
                        File.WriteAllBytes(Path.Combine(cacheDir, "NewTextMap_es_ES.json"), slot.Mappa);
                        File.WriteAllBytes(Path.Combine(cacheDir, "Compress_es_ES.bin"), slot.Testi);
                    }
                    // The first field of a three-field LuaCacheVer.txt is kept, and the other two
                    // become the new .xdt size and MD5. A file with any other number of fields is
                    // left as it is.
                    string ver = Path.Combine(c.Item1.Dir, "LuaCacheVer.txt");
                    if (File.Exists(ver))
                    {
                        var f = File.ReadAllText(ver).Trim().Split(',');
                        if (f.Length == 3)
                        {
                            long dim = new FileInfo(c.Item1.Xdt).Length;
                            string md5 = Md5File(c.Item1.Xdt);
                            File.WriteAllText(ver, f[0] + "," + dim + "," + md5, new System.Text.UTF8Encoding(false));
                        }
                    }
                    // The fingerprint is taken after all writes to this archive. The record lists
                    // only the .xdf.
                    var fFinale = GarsaZo.Core.Security.FileFingerprint.Compute(c.Item1.Xdf);
                    modificati.Add(new PatchFileRecord
                    {
                        Percorso = c.Item1.Xdf,
                        Relativo = Path.Combine(c.Item1.Rel, "LuaScripts.xdf"),
                        Sha256 = fFinale.Sha256,
                        Dimensione = fFinale.Dimensione,
                        Modificato = fFinale.Modificato
                    });
                }
                // The manifest runs after every archive has been copied, so it describes the files
                // now on disk.
                UpdateManifest(radice, meta);
                report(100, "Fatto.");
                return new AniimoApplyResult
                {
                    Voci = slot.Voci,
                    Tradotte = slot.Tradotte,
                    Cambiate = slot.Cambiate,
                    Nuove = slot.Nuove,
                    Archivi = archivi.ConvertAll(a => a.Xdf).ToArray(),
                    Modificati = modificati.ToArray()
                };
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result or an exception
                // already being thrown.
                try { Directory.Delete(lavoro, true); } catch { }
            }
        }

        /// <summary>
        /// Returns the folders holding both LuaScripts.xdf and LuaScripts.xdt, in LuaRel order. The
        /// list is empty when none match.
        /// </summary>
        private static List<ArchInfo> GetArchivi(string radice)
        {
            var found = new List<ArchInfo>();
            foreach (string rel in LuaRel)
            {
                string dir = Path.Combine(radice, rel);
                string xdf = Path.Combine(dir, "LuaScripts.xdf");
                string xdt = Path.Combine(dir, "LuaScripts.xdt");
                if (File.Exists(xdf) && File.Exists(xdt))
                    found.Add(new ArchInfo { Dir = dir, Xdf = xdf, Xdt = xdt, Rel = rel });
            }
            return found;
        }

        /// <summary>
        /// Lowercase hex without dashes, the same format as Md5File, so hashes from either can be
        /// compared with ==.
        /// </summary>
        private static string Md5Bytes(byte[] dati)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(dati)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Public access to the same MD5 format the engine writes into manifests.
        /// </summary>
        public static string ComputeMd5File(string percorso) { return Md5File(percorso); }
        private static string Md5File(string percorso)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var fs = File.OpenRead(percorso))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the whole decompressed entry into memory. A missing entry throws
        /// FileNotFoundException naming it.
        /// </summary>
        private static byte[] ReadZipEntryBytes(System.IO.Compression.ZipArchive zip, string nome)
        {
            var e = zip.GetEntry(nome);
            if (e == null)
                throw new FileNotFoundException("Nell'archivio del gioco manca " + nome + ".");
            using (var s = e.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The map JSON is scanned with a regex for "id": [offset, length] pairs, so "_count" and
        /// "_version" are skipped. Each text is decoded from its UTF-8 slice of the blob, and a
        /// repeated id keeps its last value. The header is every byte before the smallest offset:
        /// offsets 8 and 20 give an 8-byte header, and no matches give an empty one.
        /// </summary>
        private static AniimoLingua ReadLingua(System.IO.Compression.ZipArchive zip, string lang)
        {
            string mappa = System.Text.Encoding.UTF8.GetString(
                ReadZipEntryBytes(zip, string.Format(MappaFmt, lang)));
            byte[] testi = ReadZipEntryBytes(zip, string.Format(TestiFmt, lang));
            var voci = new Dictionary<string, string>(StringComparer.Ordinal);
            int primaOffset = int.MaxValue;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                mappa, "\"(\\d+)\"\\s*:\\s*\\[\\s*(\\d+)\\s*,\\s*(\\d+)\\s*\\]"))
            {
                int o = int.Parse(m.Groups[2].Value), len = int.Parse(m.Groups[3].Value);
                voci[m.Groups[1].Value] = System.Text.Encoding.UTF8.GetString(testi, o, len);
                if (o < primaOffset) primaOffset = o;
            }
            if (primaOffset == int.MaxValue) primaOffset = 0;
            var header = new byte[primaOffset];
            System.Buffer.BlockCopy(testi, 0, header, 0, primaOffset);
            return new AniimoLingua { Voci = voci, Header = header };
        }

        /// <summary>Voci effettivamente tradotte in un pacchetto (per i test).</summary>
        public static int CountTraduzioneEntries(string percorso)
        {
            // Counts distinct ids after parsing, so a repeated id counts once.
            return ReadTraduzione(percorso).Count;
        }


        /// <summary>
        /// Reads tab-separated lines of id, English SHA-256 and text, and ignores any extra
        /// columns. Lines whose first column is not all digits, such as a header, are skipped, and
        /// a later line with the same id replaces an earlier one.
        /// </summary>
        private static Dictionary<string, TradEntry> ReadTraduzione(string percorso)
        {
            var t = new Dictionary<string, TradEntry>(StringComparer.Ordinal);
            using (var r = new StreamReader(percorso, System.Text.Encoding.UTF8))
            {
                string riga;
                while ((riga = r.ReadLine()) != null)
                {
                    var c = riga.Split('\t');
                    if (c.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch(c[0], "^\\d+$"))
                    {
                        string testo = c[2];
                        // Undoes backslash escapes: \n, \r and \t become control characters, and
                        // any other escaped character is kept literally, so \\ becomes \. For
                        // example "a\nb" becomes "a", a newline, then "b". A lone trailing
                        // backslash is kept.
                        if (testo.IndexOf('\\') >= 0)
                        {
                            var sb = new System.Text.StringBuilder(testo.Length);
                            for (int i = 0; i < testo.Length; i++)
                            {
                                char ch = testo[i];
                                if (ch == '\\' && i + 1 < testo.Length)
                                {
                                    i++;
                                    char nx = testo[i];
                                    if (nx == 'n') sb.Append('\n');
                                    else if (nx == 'r') sb.Append('\r');
                                    else if (nx == 't') sb.Append('\t');
                                    else sb.Append(nx);
                                }
                                else sb.Append(ch);
                            }
                            testo = sb.ToString();
                        }
                        t[c[0]] = new TradEntry { ShaEn = c[1], Testo = testo };
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Lowercase hex digest of the UTF-8 bytes. It is compared with ShaEn by ordinal ==, so
        /// hashes in the package must be lowercase too.
        /// </summary>
        private static string Sha256Testo(string testo)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(testo))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Lets a test drive NewSlot directly. Each trad value is a pair of [English SHA-256,
        /// text], and a null header is treated as empty.
        /// </summary>
        public static AniimoSlotBuildResult BuildSlotForTest(System.Collections.Generic.Dictionary<string,string> inglese, System.Collections.Generic.Dictionary<string,string[]> trad, byte[] header, bool soloInglese)
        {
            var t = new System.Collections.Generic.Dictionary<string, TradEntry>(System.StringComparer.Ordinal);
            if (trad != null)
                foreach (var kv in trad)
                    t[kv.Key] = new TradEntry { ShaEn = kv.Value[0], Testo = kv.Value[1] };
            var slot = NewSlot(inglese, t, header ?? new byte[0], soloInglese);
            return new AniimoSlotBuildResult
            {
                Voci = slot.Voci,
                Tradotte = slot.Tradotte,
                Cambiate = slot.Cambiate,
                Nuove = slot.Nuove,
                MappaUtf8 = System.Text.Encoding.UTF8.GetString(slot.Mappa),
                TestiLen = slot.Testi.Length
            };
        }

        /// <summary>
        /// Builds the replacement pair: a JSON map of id to [offset, length] and a blob of the
        /// header followed by UTF-8 texts. It also counts entries as translated, changed (the
        /// English text no longer matches its hash) or new (no translation).
        /// </summary>
        private static AniimoSlot NewSlot(Dictionary<string, string> inglese, Dictionary<string, TradEntry> trad,
            byte[] header, bool soloInglese)
        {
            // Current Unix time in seconds, truncated to int. It is written both as "_version" and
            // into the blob header.
            int versione = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var testi = new MemoryStream();
            testi.Write(header, 0, header.Length);
            // A header of at least 4 bytes gets its first four bytes overwritten with the version
            // in the machine's byte order. A shorter header is copied unchanged.
            if (header.Length >= 4)
            {
                testi.Position = 0;
                var vb = BitConverter.GetBytes((uint)versione);
                testi.Write(vb, 0, 4);
                testi.Position = testi.Length;
            }


            // Identical strings are stored once. If keys 10 and 11 both resolve to "OK", both map
            // to the same [offset, 2].
            var giaScritti = new Dictionary<string, int[]>(StringComparer.Ordinal);
            var mappa = new System.Text.StringBuilder();
            // _count is the number of English entries, not the number of distinct strings written.
            mappa.Append("{\n    \"_count\": ").Append(inglese.Count)
                 .Append(",\n    \"_version\": ").Append(versione);
 
            int tradotte = 0, cambiate = 0, nuove = 0;
            var chiavi = new List<long>();
            // Sorting as numbers puts "9" before "10". A key that does not parse as a long throws
            // FormatException.
            foreach (string k in inglese.Keys) chiavi.Add(long.Parse(k));
            chiavi.Sort();

            foreach (long kl in chiavi)
            {
                string chiave = kl.ToString();
                string eng = inglese[chiave];
                string usa = eng;
                TradEntry tr;
                if (trad != null && trad.TryGetValue(chiave, out tr))
                {
                    // la traduzione vale solo se il testo inglese non è cambiato da quando è stata fatta
                    if (tr.ShaEn == Sha256Testo(eng))
                    {
                        // With soloInglese a matching entry still counts as translated, but the
                        // English text is kept.
                        if (!soloInglese) usa = tr.Testo;
                        tradotte++;
                    }
                    else
                        cambiate++;
                }
                else
                    nuove++;

                int[] pos;
                if (!giaScritti.TryGetValue(usa, out pos))
                {
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(usa);
                    // Offsets are positions in the whole blob, header included, so the first text
                    // starts at the header length.
                    pos = new[] { (int)testi.Length, b.Length };
                    giaScritti[usa] = pos;
                    testi.Write(b, 0, b.Length);
                }
                // Writes the same "id": [offset, length] form that ReadLingua's regex parses.
                mappa.Append(",\n    \"").Append(chiave).Append("\": [").Append(pos[0])
                     .Append(", ").Append(pos[1]).Append("]");
            }
            mappa.Append("\n}");
            return new AniimoSlot
            {
                Mappa = System.Text.Encoding.UTF8.GetBytes(mappa.ToString()),
                Testi = testi.ToArray(),
                Voci = inglese.Count,
                Tradotte = tradotte,
                Cambiate = cambiate,
                Nuove = nuove
            };
        }

        private static ArchivioNuovo WriteArchivio(ArchInfo arch,
            Dictionary<string, byte[]> sostituzioni, string lavoro)
        {
            string nxdf = Path.Combine(lavoro, "LuaScripts_" + Guid.NewGuid().ToString("N") + ".xdf");
            using (var src = File.OpenRead(arch.Xdf))
            using (var zin = new System.IO.Compression.ZipArchive(src, System.IO.Compression.ZipArchiveMode.Read))
            using (var outStream = File.Create(nxdf))
            using (var zout = new System.IO.Compression.ZipArchive(outStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var e in zin.Entries)
                {
                    // An entry that was compressed in the source is recompressed, and a stored
                    // entry stays stored. A replaced entry takes the level of the entry it
                    // replaces.
                    var lvl = e.CompressedLength < e.Length
                        ? System.IO.Compression.CompressionLevel.Optimal
                        : System.IO.Compression.CompressionLevel.NoCompression;
                    var ne = zout.CreateEntry(e.FullName, lvl);
                    // The setter can throw for dates that ZIP cannot represent, and the time is
                    // then left as set by CreateEntry.
                    try { ne.LastWriteTime = e.LastWriteTime; } catch { }
                    using (var os = ne.Open())
                    {
                        byte[] sost;
                        if (sostituzioni.TryGetValue(e.FullName, out sost))
                            os.Write(sost, 0, sost.Length);
                        else
                            using (var isrc = e.Open()) isrc.CopyTo(os);
                    }
                }
            }
      
            string corpo = File.ReadAllText(arch.Xdt, System.Text.Encoding.UTF8);


            var contenitore = new Dictionary<string, string>(StringComparer.Ordinal);
            // Maps each CEName to its CEContainer from the original list. The lazy [^}]*? keeps
            // each match inside one object, and names not found later get "0".
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpo, "\"CEName\"\\s*:\\s*\"([^\"]+)\"[^}]*?\"CEContainer\"\\s*:\\s*(\\d+)"))
                contenitore[m.Groups[1].Value] = m.Groups[2].Value;

            // Raw data offsets and compressed sizes come from parsing the new file, because
            // ZipArchive does not expose them.
            var zvoci = GetZipVociLocali(nxdf);
            var lista = new System.Text.StringBuilder();
            using (var src2 = File.OpenRead(nxdf))
            using (var z2 = new System.IO.Compression.ZipArchive(src2, System.IO.Compression.ZipArchiveMode.Read))
            {
                int i = 0;
                foreach (var v in zvoci)
                {
                    byte[] dati;
                    // Each entry is decompressed so CEMD5 and CESize describe the uncompressed
                    // bytes. CEIndex follows central-directory order.
                    using (var s2 = z2.GetEntry(v.Nome).Open())
                    using (var ms = new MemoryStream()) { s2.CopyTo(ms); dati = ms.ToArray(); }
                    string cont = contenitore.ContainsKey(v.Nome) ? contenitore[v.Nome] : "0";
                    if (i > 0) lista.Append(",\n");
                    lista.Append("        {\n            \"CEName\": \"").Append(v.Nome)
                         .Append("\",\n            \"CEMD5\": \"").Append(Md5Bytes(dati))
                         .Append("\",\n            \"CESize\": ").Append(dati.Length)
                         .Append(",\n            \"CEIndex\": ").Append(i)
                         .Append(",\n            \"CEOffset\": ").Append(v.Offset)
                         .Append(",\n            \"CECSize\": ").Append(v.CSize)
                         .Append(",\n            \"CEContainer\": ").Append(cont).Append("\n        }");
                    i++;
                }
            }

            long dimNuova = new FileInfo(nxdf).Length;
            string md5Nuova = Md5File(nxdf);
            // Everything before "CMList" is kept, and three fields in it are rewritten: the new
            // .xdf size, its MD5 and the entry count. The list is then rebuilt in full.
            int taglio = corpo.IndexOf("\"CMList\"", StringComparison.Ordinal);
            string testa = taglio >= 0 ? corpo.Substring(0, taglio) : corpo;
            testa = System.Text.RegularExpressions.Regex.Replace(testa, "\"CMDataLen\"\\s*:\\s*\\d+",
                "\"CMDataLen\": " + dimNuova);
            testa = System.Text.RegularExpressions.Regex.Replace(testa, "\"CMDataMD5\"\\s*:\\s*\"[0-9a-fA-F]*\"",
                "\"CMDataMD5\": \"" + md5Nuova + "\"");
            testa = System.Text.RegularExpressions.Regex.Replace(testa, "\"CMEntryNum\"\\s*:\\s*\\d+",
                "\"CMEntryNum\": " + zvoci.Count);

            string newXdt = Path.ChangeExtension(nxdf, ".xdt");
            // Written without a BOM.
            File.WriteAllText(newXdt,
                testa + "\"CMList\": [\n" + lista + "\n    ]\n}", new System.Text.UTF8Encoding(false));

            return new ArchivioNuovo
            {
                Xdf = nxdf,
                Xdt = newXdt,
                Dimensione = dimNuova,
                Md5 = md5Nuova
            };
        }

        /// <summary>
        /// Walks the ZIP structures by hand: it finds the end-of-central-directory record, reads
        /// every central-directory header, then reads each local header to locate where the entry's
        /// data starts.
        /// </summary>
        private static List<ZipVoce> GetZipVociLocali(string percorso)
        {
            using (var fs = File.OpenRead(percorso))
            using (var br = new BinaryReader(fs))
            {
                // The end record is 22 bytes plus a comment of at most 65535 bytes, so the last
                // 66000 bytes contain it. The scan runs backwards from the last position where it
                // could start.
                long dim = Math.Min(66000, fs.Length);
                fs.Position = fs.Length - dim;
                byte[] coda = br.ReadBytes((int)dim);
                int indiceEoc = -1;
                for (int i = coda.Length - 22; i >= 0; i--)
                    if (coda[i] == 0x50 && coda[i + 1] == 0x4B && coda[i + 2] == 5 && coda[i + 3] == 6)
                    { indiceEoc = i; break; }
                if (indiceEoc < 0) throw new System.IO.InvalidDataException("Archivio non valido: " + percorso);
                // These end-record fields give the size and the file offset of the central
                // directory.
                uint dimCentrale = BitConverter.ToUInt32(coda, indiceEoc + 12);
                uint offCentrale = BitConverter.ToUInt32(coda, indiceEoc + 16);
                fs.Position = offCentrale;
                byte[] centrale = br.ReadBytes((int)dimCentrale);
                var voci = new List<ZipVoce>();
                int o = 0;
                // Stops at the first record without the central-directory signature or at the end
                // of the buffer.
                while (o < centrale.Length && BitConverter.ToUInt32(centrale, o) == 0x02014B50)
                {
                    // Field offsets follow the ZIP central-directory header layout.
                    uint cSize = BitConverter.ToUInt32(centrale, o + 20);
                    ushort nome = BitConverter.ToUInt16(centrale, o + 28);
                    ushort extra = BitConverter.ToUInt16(centrale, o + 30);
                    ushort commento = BitConverter.ToUInt16(centrale, o + 32);
                    uint offLocale = BitConverter.ToUInt32(centrale, o + 42);
                    string nomeV = System.Text.Encoding.UTF8.GetString(centrale, o + 46, nome);
                    voci.Add(new ZipVoce
                    {
                        Nome = nomeV,
                        Header = offLocale,
                        CSize = cSize
                    });
                    // Each record is 46 fixed bytes plus its variable name, extra and comment
                    // fields.
                    o += 46 + nome + extra + commento;
                }
                foreach (var v in voci)
                {
                    // The local header's name and extra lengths can differ from the central copy,
                    // so they are read from the local header. The data starts after its 30 fixed
                    // bytes and both fields.
                    fs.Position = v.Header + 26;
                    ushort nlen = br.ReadUInt16(), elen = br.ReadUInt16();
                    v.Offset = v.Header + 30 + nlen + elen;
                }
                return voci;
            }
        }


        /// <summary>
        /// md5list.txt lines are "md5,size,path". The split is limited to 3 parts so the path may
        /// contain commas. Matching lines get the new MD5 and size, and the path keeps its original
        /// spelling. Without md5list.txt, verlist.txt is not touched either.
        /// </summary>
        private static void UpdateManifest(string radice, Dictionary<string, FileMeta> nuovi)
        {
            string ml = Path.Combine(radice, "md5list.txt");
            if (!File.Exists(ml)) return;
            string[] righe = File.ReadAllLines(ml, System.Text.Encoding.UTF8);
            for (int i = 0; i < righe.Length; i++)
            {
                var c = righe[i].Split(new[] { ',' }, 3);
                if (c.Length != 3) continue;
                string chiave = c[2].Replace('\\', '/').ToLowerInvariant();
                FileMeta nuovo;
                if (!nuovi.TryGetValue(chiave, out nuovo)) continue;
                righe[i] = nuovo.Md5 + "," + nuovo.Dimensione + "," + c[2];
            }
            var utf = new System.Text.UTF8Encoding(false);
            // Rewritten with \n line endings and no BOM, even when no line matched.
            File.WriteAllText(ml, string.Join("\n", righe) + "\n", utf);

            string vl = Path.Combine(radice, "verlist.txt");
            if (File.Exists(vl))
            {
                // The first field is kept and the rest is replaced by the new md5list.txt MD5 and
                // size.
                string[] c = File.ReadAllText(vl).Trim().Split(',');
                File.WriteAllText(vl, c[0] + "," + Md5File(ml) + "," + new FileInfo(ml).Length + "\n", utf);
            }
        }

        /// <summary>
        /// Rel is the LuaRel entry under which the archive was found.
        /// </summary>
        private sealed class ArchInfo { public string Dir, Xdf, Xdt, Rel; }
        /// <summary>
        /// ShaEn is the SHA-256 of the English text the translation was made from.
        /// </summary>
        private sealed class TradEntry { public string ShaEn, Testo; }
        /// <summary>
        /// Header holds the blob bytes before the first text.
        /// </summary>
        private sealed class AniimoLingua { public Dictionary<string, string> Voci; public byte[] Header; }
        private sealed class AniimoSlot
        {
            public byte[] Mappa, Testi;
            public int Voci, Tradotte, Cambiate, Nuove;
        }
        /// <summary>
        /// Paths of the rebuilt files in the work folder, with the new .xdf's MD5 and size.
        /// </summary>
        private sealed class ArchivioNuovo { public string Xdf, Xdt, Md5; public long Dimensione; }
        /// <summary>
        /// New MD5 and size for one md5list.txt line.
        /// </summary>
        private sealed class FileMeta { public string Md5; public long Dimensione; }
        /// <summary>
        /// Header is the local-header offset and Offset is where the entry's data starts. CSize is
        /// the compressed length.
        /// </summary>
        private sealed class ZipVoce { public string Nome; public long Header; public long CSize, Offset; }
    }
}
