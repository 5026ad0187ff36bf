/*
 * Provides the "Lab" view of a game's published Italian translation. EnsurePublished picks the
 * release (a signed hub manifest first, the catalog's Italian entry as fallback), checks its
 * signature, then reuses the extracted cache or downloads, hash-checks and extracts the package
 * under CacheRoot/<game>. It records the version and data-file path in meta.json, which later
 * calls to TryCachedFile and GetDataPath read back. Search then pages through that data file with
 * one parser per game format, and a per-game overlay.json of edits can be merged into the flat
 * aniimo cache after each install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Lab
{
    public static class LabPatchService
    {
        /// <summary>
        /// Each game gets a subfolder here holding meta.json, overlay.json, the downloaded package
        /// and the "estratto" extraction folder.
        /// </summary>
        public static string CacheRoot
        {
            get { return Path.Combine(LauncherPaths.CacheDir, "lab_patch"); }
        }

        /// <summary>
        /// Maps a game id to the format of its translation data. EnsurePublished refuses
        /// "non_ancora" and "sconosciuto" before doing any network work.
        /// </summary>
        public static string SupportKind(string gameId)
        {
            switch ((gameId ?? "").Trim().ToLowerInvariant())
            {
                case "aniimo":      return "aniimo_cache";
                case "farever":     return "farever_xml";
                case "dragonsword": return "non_ancora";
                case "dimraeth":    return "dimraeth_json";
                default:            return "sconosciuto";
            }
        }

        /// <summary>Scarica ed estrae l'ultima traduzione pubblicata (usa la cache se gia' presente).</summary>
        public static LabPatchEnsureResult EnsurePublished(
            string gameId,
            CatalogGame game,
            Action<int, string> report)
        {
            // Same as the overload below with no hub, so the built-in hub base address is used.
            return EnsurePublished(gameId, game, null, report);
        }

        public static LabPatchEnsureResult EnsurePublished(
            string gameId,
            CatalogGame game,
            string hub,
            Action<int, string> report)
        {
            var r = new LabPatchEnsureResult();
            string gid = (gameId ?? "").Trim().ToLowerInvariant();
            string kind = SupportKind(gid);
            if (kind == "non_ancora")
            {
                r.Motivo = "non_ancora";
                r.Messaggio = "Per questo gioco la lettura diretta della patch arriva in una prossima versione.";
                return r;
            }
            if (kind == "sconosciuto")
            {
                r.Motivo = "sconosciuto";
                r.Messaggio = "Gioco non supportato nel Laboratorio.";
                return r;
            }

            // The catalog's Italian entry supplies default release fields. The hub manifest below
            // overrides each field only when it gives a non-blank value (or a positive size).
            CatalogLingua it = FindItalian(game);
            string ver = it != null ? (it.Versione ?? "") : "";
            string url = it != null ? (it.Url ?? "").Trim() : "";
            string sha = it != null ? (it.Sha256 ?? "").Trim().ToLowerInvariant() : "";
            long size = it != null ? it.SizeBytes : 0L;
            string created = it != null ? it.CreatedAt : null;
            string keyId = it != null ? it.KeyId : null;
            string sig = it != null ? it.Signature : null;

            string hubBase = string.IsNullOrWhiteSpace(hub) ? "https://patchhub.example" : hub.Trim().TrimEnd('/');

            // A manifest that was actually returned and then fails validation aborts with
            // "signature". An InvalidOperationException raised before any manifest arrived, or any
            // other exception, only switches to the catalog values below.
            bool apiOk = false;
            bool manifestFetched = false;
            try
            {
                var signed = SignedManifestApi.FetchGameLatest(hubBase, gid);
                manifestFetched = signed != null;
                SignedManifestApi.RequireValid(signed);
                if (signed.Info != null)
                {
                    if (!string.IsNullOrWhiteSpace(signed.Info.Version)) ver = signed.Info.Version;
                    if (!string.IsNullOrWhiteSpace(signed.Info.DownloadUrl)) url = signed.Info.DownloadUrl.Trim();
                    if (!string.IsNullOrWhiteSpace(signed.Info.Sha256)) sha = signed.Info.Sha256.Trim().ToLowerInvariant();
                    if (signed.Info.SizeBytes > 0L) size = signed.Info.SizeBytes;
                    if (!string.IsNullOrWhiteSpace(signed.Info.CreatedAt)) created = signed.Info.CreatedAt;
                    if (!string.IsNullOrWhiteSpace(signed.Info.KeyId)) keyId = signed.Info.KeyId;
                    if (!string.IsNullOrWhiteSpace(signed.Info.Signature)) sig = signed.Info.Signature;
                }
                apiOk = true;
            }
            catch (InvalidOperationException ex)
            {
                if (manifestFetched)
                {
                    r.Motivo = "signature";
                    r.Messaggio = ex.Message;
                    return r;
                }
                apiOk = false;
            }
            catch
            {
                apiOk = false;
            }

            // In the fallback path the catalog entry must have a URL, and its signature fields are
            // checked. If they fail, the result is "signature" with the verifier's message.
            if (!apiOk)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        r.Motivo = "no_url";
                        r.Messaggio = "Nel catalogo non trovo l'URL dell'ultima traduzione pubblicata.";
                        return r;
                    }
                    SignedReleaseVerifier.RequireValidIfSigned(new SignedReleaseInfo
                    {
                        Type = "game-release",
                        GameId = gid,
                        Version = ver,
                        SizeBytes = size,
                        Sha256 = sha,
                        DownloadUrl = url,
                        CreatedAt = created,
                        KeyId = keyId,
                        Signature = sig
                    });
                }
                catch (InvalidOperationException ex)
                {
                    r.Motivo = "signature";
                    r.Messaggio = ex.Message;
                    return r;
                }
            }

            // Reached on both paths, because the manifest may validate yet leave the URL blank.
            if (string.IsNullOrWhiteSpace(url))
            {
                r.Motivo = "no_url";
                r.Messaggio = "Nel catalogo non trovo l'URL dell'ultima traduzione pubblicata.";
                return r;
            }

            // A no-op callback lets every later step report progress without null checks.
            if (report == null) report = delegate(int p, string m) { };

            string gameDir = Path.Combine(CacheRoot, gid);
            string estratto = Path.Combine(gameDir, "estratto");
            string fileName;
            // The package keeps the file name from the URL path, e.g. ".../files/pack-1.2.zip"
            // gives "pack-1.2.zip". An invalid URL or an empty name falls back to
            // "<gid>-<version>.bin".
            try
            {
                fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            }
            catch { fileName = null; }
            if (string.IsNullOrEmpty(fileName) || fileName == "/")
                fileName = gid + "-" + ver + ".bin";
            string zipPath = Path.Combine(gameDir, fileName);

            // The cache is used only when meta.json records exactly this version and a data file
            // is still present in the extraction folder. The overlay is re-applied even on a cache
            // hit.
            string cached = TryCachedFile(gid, ver, estratto);
            if (!string.IsNullOrEmpty(cached))
            {
                report.Invoke(100, "Uso la traduzione " + ver + " gia' in cache.");
                TryApplyOverlay(gid, cached, null);
                r.Ok = true;
                r.Versione = ver;
                r.FileDati = cached;
                r.Cached = true;
                return r;
            }

            if (!Directory.Exists(gameDir))
                Directory.CreateDirectory(gameDir);

            // An already downloaded package is reused only when a hash is known and matches.
            // Without a hash, the package is always downloaded again.
            bool reuseZip = false;
            if (File.Exists(zipPath) && !string.IsNullOrEmpty(sha))
            {
                reuseZip = ReleaseIntegrity.VerifySha256File(zipPath, sha);
            }
            if (!reuseZip)
            {
                report.Invoke(5, "Scarico l'ultima traduzione pubblicata (" + ver + ")...");
                RemoteFileDownloader.DownloadToFile(url, zipPath, delegate(int p, string m)
                {
                    // Maps download progress 0–100 into the 5–65 range of the overall bar: p=50
                    // gives 5+30=35, and p=100 gives 65, which is also the cap.
                    int pct = 5 + (int)(0.6 * p);
                    if (pct > 65) pct = 65;
                    report.Invoke(pct, m);
                });
                // On a hash mismatch the downloaded file is deleted, so the next call downloads it
                // again instead of reusing it.
                if (!string.IsNullOrEmpty(sha) && !ReleaseIntegrity.VerifySha256File(zipPath, sha))
                {
                    try { File.Delete(zipPath); } catch { }
                    r.Motivo = "hash";
                    r.Messaggio = "Il file scaricato non corrisponde alla firma pubblicata.";
                    return r;
                }
            }
            else
            {
                report.Invoke(40, "Pacchetto " + ver + " gia' scaricato, estraggo...");
            }

            report.Invoke(70, "Estrazione della traduzione...");
            // Extraction happens even when the zip was reused, because the cache check above had
            // already failed for this version.
            PackageExtractor.ExtractZip(zipPath, estratto);

            string fileDati = FindDataFile(gid, estratto);
            if (string.IsNullOrEmpty(fileDati))
            {
                r.Motivo = "no_data";
                r.Messaggio = "Nel pacchetto pubblicato non trovo i file di testo leggibili (cache/XML).";
                return r;
            }

            // meta.json is written only after a data file was found, so a failed extraction leaves
            // no record that TryCachedFile could accept.
            WriteMeta(gid, ver, url, sha, fileDati);
            report.Invoke(100, "Traduzione " + ver + " pronta.");
            TryApplyOverlay(gid, fileDati, null);

            r.Ok = true;
            r.Versione = ver;
            r.FileDati = fileDati;
            return r;
        }

        /// <summary>Cerca voci nel file con testo italiano gia' installato.</summary>
        public static LabPatchPage Search(string gameId, string filtro, int skip, int take)
        {
            // A negative skip becomes 0 and a take below 1 becomes 50. The game id selects the
            // parser, and an id without a known data file gives an empty page.
            if (skip < 0) skip = 0;
            if (take < 1) take = 50;
            string gid = (gameId ?? "").Trim().ToLowerInvariant();
            string path = GetDataPath(gid);
            if (gid == "aniimo" && !string.IsNullOrEmpty(path))
                return SearchAniimo(path, filtro, skip, take);
            if (gid == "farever" && !string.IsNullOrEmpty(path))
                return SearchFarever(path, filtro, skip, take);
            if (gid == "dimraeth" && !string.IsNullOrEmpty(path))
                return SearchDimraeth(path, filtro, skip, take);
            return new LabPatchPage { Total = 0, Skip = skip, Take = take, Voci = new LabPatchVoce[0] };
        }

        public static LabPatchPage SearchAniimo(string path, string filtro, int skip, int take)
        {
            var matched = new List<LabPatchVoce>();
            if (!File.Exists(path))
                return Empty(skip, take);
            string needle = (filtro ?? "").Trim().ToLowerInvariant();
            // "__all__" and "-" are treated as "no filter", the same as an empty string.
            if (needle == "__all__" || needle == "-") needle = string.Empty;
            try
            {
                string raw = File.ReadAllText(path, Encoding.UTF8);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The file is a flat JSON object in which each key is the source text and each
                // value is its Italian text.
                var dict = serializer.DeserializeObject(raw) as Dictionary<string, object>;
                if (dict == null) return Empty(skip, take);
                foreach (var kv in dict)
                {
                    string src = NormSpace(Convert.ToString(kv.Key));
                    string it = NormSpace(Convert.ToString(kv.Value));
                    // Entries with a source shorter than 2 characters or an empty translation are
                    // skipped.
                    if (src.Length < 2 || it.Length < 1) continue;
                    if (needle.Length > 0)
                    {
                        // The filter is a case-insensitive substring test on either the source or
                        // the translation.
                        if (src.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0
                            && it.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0)
                            continue;
                    }
                    // The key embeds at most the first 160 characters of the source.
                    // TryApplyOverlay can match a key back to the file only when the source is no
                    // longer than that.
                    string key = "aniimo|" + (src.Length > 160 ? src.Substring(0, 160) : src);
                    matched.Add(new LabPatchVoce
                    {
                        GameId = "aniimo",
                        SourceText = src,
                        TextIt = it,
                        SourceKey = key,
                        Context = "altro"
                    });
                }
            }
            catch
            {
                // Any read or parse error gives an empty page rather than an exception.
                return Empty(skip, take);
            }
            return Page(matched, skip, take);
        }

        public static LabPatchPage SearchFarever(string path, string filtro, int skip, int take)
        {
            var matched = new List<LabPatchVoce>();
            if (!File.Exists(path)) return Empty(skip, take);
            string needle = (filtro ?? "").Trim().ToLowerInvariant();
            if (needle == "__all__" || needle == "-") needle = string.Empty;
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                // Shared across the whole walk, so each element path is reported only once.
                var seenKeyPaths = new HashSet<string>(StringComparer.Ordinal);
                WalkFarever(doc.DocumentElement, null, needle, matched, seenKeyPaths);
            }
            catch
            {
                return Empty(skip, take);
            }
            return Page(matched, skip, take);
        }

        public static LabPatchPage SearchDimraeth(string path, string filtro, int skip, int take)
        {
            var matched = new List<LabPatchVoce>();
            if (!File.Exists(path)) return Empty(skip, take);
            string needle = (filtro ?? "").Trim().ToLowerInvariant();
            if (needle == "__all__" || needle == "-") needle = string.Empty;
            try
            {
                string raw = File.ReadAllText(path, Encoding.UTF8);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The file is a JSON array of row objects with "en", "it", "k" and "c" cells, and
                // missing cells read as "".
                var rows = serializer.DeserializeObject(raw) as object[];
                if (rows == null) return Empty(skip, take);
                foreach (var row in rows)
                {
                    var d = row as Dictionary<string, object>;
                    if (d == null) continue;
                    string en = NormSpace(Cell(d, "en"));
                    string it = NormSpace(Cell(d, "it"));
                    string k = NormSpace(Cell(d, "k"));
                    string c = NormSpace(Cell(d, "c"));
                    // A row is kept if either language has at least 2 characters. The filter also
                    // searches the "k" cell.
                    if (en.Length < 2 && it.Length < 2) continue;
                    if (needle.Length > 0)
                    {
                        if (en.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0
                            && it.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0
                            && k.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0)
                            continue;
                    }
                    // The key uses "k" when present, otherwise up to 160 characters of the English
                    // text, and is capped at 200 characters overall.
                    string sk = "dimraeth|" + (k.Length > 0 ? k : (en.Length > 160 ? en.Substring(0, 160) : en));
                    if (sk.Length > 200) sk = sk.Substring(0, 200);
                    matched.Add(new LabPatchVoce
                    {
                        GameId = "dimraeth",
                        SourceText = en.Length > 0 ? en : it,
                        TextIt = it.Length > 0 ? it : en,
                        SourceKey = sk,
                        Context = c.Length > 0 ? c : "altro"
                    });
                }
            }
            catch
            {
                return Empty(skip, take);
            }
            return Page(matched, skip, take);
        }

        private static string Cell(Dictionary<string, object> row, string key)
        {
            object v;
            if (!row.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Walks the element tree depth-first while carrying the chain of local names from the
        /// root. Each call copies the chain, so siblings do not see each other's names.
        /// </summary>
        private static void WalkFarever(
            XmlNode node,
            List<string> chain,
            string needle,
            List<LabPatchVoce> matched,
            HashSet<string> seen)
        {
            if (node == null) return;
            var next = chain == null ? new List<string>() : new List<string>(chain);
            string ln = LocalName(node.Name);
            next.Add(ln);
            string lnl = ln.ToLowerInvariant();
            // Only elements whose local name is name, desc, text or title (any case) are
            // collected. InnerText includes all descendant text.
            if (lnl == "name" || lnl == "desc" || lnl == "text" || lnl == "title")
            {
                string val = NormSpace(node.InnerText);
                if (val.Length >= 2)
                {
                    // The identity is the path of local names, e.g. "root/item/name". A second
                    // element with the same path, such as the next item's name, is therefore
                    // skipped.
                    string identity = string.Join("/", next.ToArray());
                    if (!seen.Contains(identity))
                    {
                        seen.Add(identity);
                        // With a filter, either the text or the element path must contain it.
                        bool ok = needle.Length == 0
                                  || val.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) >= 0
                                  || identity.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) >= 0;
                        if (ok)
                        {
                            // The same text fills both source and Italian fields, since the file
                            // holds only the Italian export.
                            string sk = "farever|" + identity + "|" + (val.Length > 160 ? val.Substring(0, 160) : val);
                            matched.Add(new LabPatchVoce
                            {
                                GameId = "farever",
                                SourceText = val,
                                TextIt = val,
                                SourceKey = sk,
                                Context = "ui"
                            });
                        }
                    }
                }
            }
            // Recursion continues into child elements even below a collected element.
            if (node.HasChildNodes)
            {
                foreach (XmlNode ch in node.ChildNodes)
                {
                    if (ch.NodeType == XmlNodeType.Element)
                        WalkFarever(ch, next, needle, matched, seen);
                }
            }
        }

        /// <summary>
        /// Drops a namespace prefix: "x:name" gives "name".
        /// </summary>
        private static string LocalName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int c = name.IndexOf(':');
            return c < 0 ? name : name.Substring(c + 1);
        }

        /// <summary>
        /// Prefers an entry coded "IT" or "it-IT" (case-insensitive). Otherwise the first language
        /// entry is used, and null is returned when there are none.
        /// </summary>
        private static CatalogLingua FindItalian(CatalogGame game)
        {
            if (game == null || game.Lingue == null) return null;
            foreach (var l in game.Lingue)
            {
                if (l == null) continue;
                string c = (l.Codice ?? "").Trim();
                if (c.Equals("IT", StringComparison.OrdinalIgnoreCase)
                    || c.Equals("it-IT", StringComparison.OrdinalIgnoreCase))
                    return l;
            }
            return game.Lingue.Length > 0 ? game.Lingue[0] : null;
        }

        private static string TryCachedFile(string gid, string ver, string estratto)
        {
            string meta = Path.Combine(CacheRoot, gid, "meta.json");
            if (!File.Exists(meta) || !Directory.Exists(estratto)) return null;
            try
            {
                string js = File.ReadAllText(meta, Encoding.UTF8);
                // Reads the version by scanning text rather than parsing JSON. The first quote
                // after the 10-character "versione" key opens the value, so "versione": "1.2"
                // gives "1.2".
                if (js.IndexOf("\"versione\"", StringComparison.OrdinalIgnoreCase) < 0) return null;
                int start = js.IndexOf("\"versione\"", StringComparison.OrdinalIgnoreCase);
                int q1 = js.IndexOf('"', start + 10);
                int q2 = js.IndexOf('"', q1 + 1);
                if (q1 < 0 || q2 < 0) return null;
                string cachedVer = js.Substring(q1 + 1, q2 - q1 - 1);
                // The version must match exactly (ordinal), so any change in the version string
                // forces a new download.
                if (!string.Equals(cachedVer, ver, StringComparison.Ordinal))
                    return null;
                return FindDataFile(gid, estratto);
            }
            catch { return null; }
        }

        /// <summary>
        /// Each game has fixed name patterns searched in order through all subfolders. The first
        /// pattern with any hit wins, and unknown games give null.
        /// </summary>
        private static string FindDataFile(string gid, string estratto)
        {
            if (!Directory.Exists(estratto)) return null;
            string[] patterns;
            if (gid == "aniimo")
                patterns = new[] { "en_it_cache.json", "*en*it*cache*.json" };
            else if (gid == "farever")
                patterns = new[] { "export_it.xml", "*export*it*.xml" };
            else if (gid == "dimraeth")
                patterns = new[] { "stringhe.json" };
            else
                return null;
            foreach (string pat in patterns)
            {
                try
                {
                    string[] hits = Directory.GetFiles(estratto, pat, SearchOption.AllDirectories);
                    if (hits != null && hits.Length > 0)
                        return hits[0];
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Prefers the path stored in meta.json, undoing the doubled backslashes written by J, but
        /// only if that file still exists. Otherwise it searches the extraction folder again.
        /// </summary>
        private static string GetDataPath(string gid)
        {
            string meta = Path.Combine(CacheRoot, gid, "meta.json");
            if (File.Exists(meta))
            {
                try
                {
                    string js = File.ReadAllText(meta, Encoding.UTF8);
                    int i = js.IndexOf("\"fileDati\"", StringComparison.OrdinalIgnoreCase);
                    if (i >= 0)
                    {
                        int q1 = js.IndexOf('"', i + 10);
                        int q2 = js.IndexOf('"', q1 + 1);
                        if (q1 >= 0 && q2 > q1)
                        {
                            string p = js.Substring(q1 + 1, q2 - q1 - 1).Replace("\\\\", "\\");
                            if (File.Exists(p)) return p;
                        }
                    }
                }
                catch { }
            }
            return FindDataFile(gid, Path.Combine(CacheRoot, gid, "estratto"));
        }

        /// <summary>
        /// Writes the fields that TryCachedFile and GetDataPath read back by text scanning. Those
        /// readers take each value up to its next quote character.
        /// </summary>
        private static void WriteMeta(string gid, string ver, string url, string sha, string fileDati)
        {
            string dir = Path.Combine(CacheRoot, gid);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.Append("{\r\n");
            sb.Append("  \"gameId\": ").Append(J(gid)).Append(",\r\n");
            sb.Append("  \"versione\": ").Append(J(ver)).Append(",\r\n");
            sb.Append("  \"url\": ").Append(J(url)).Append(",\r\n");
            sb.Append("  \"sha256\": ").Append(J(sha)).Append(",\r\n");
            sb.Append("  \"fileDati\": ").Append(J(fileDati)).Append("\r\n");
            sb.Append("}\r\n");
            File.WriteAllText(Path.Combine(dir, "meta.json"), sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Applies only to aniimo's flat source-to-Italian dictionary. Each patch needs "textIt"
        /// and may give "sourceText" and/or "sourceKey".
        /// </summary>
        private static void TryApplyOverlay(string gid, string fileDati, string hubBase)
        {
            string overlayFile = Path.Combine(CacheRoot, gid, "overlay.json");
            if (!File.Exists(overlayFile) || !File.Exists(fileDati)) return;
            if (gid != "aniimo") return; // overlay applicato solo al formato cache piatto (aniimo)
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var rootObj = ser.DeserializeObject(File.ReadAllText(overlayFile, Encoding.UTF8)) as Dictionary<string, object>;
                if (rootObj == null) return;
                object patches;
                if (!rootObj.TryGetValue("patches", out patches)) return;
                var pat = patches as System.Collections.IEnumerable;
                if (pat == null) return;
                var rawDict = ser.DeserializeObject(File.ReadAllText(fileDati, Encoding.UTF8)) as Dictionary<string, object>;
                if (rawDict == null) return;
                bool changed = false;
                foreach (var item in pat)
                {
                    var o = item as Dictionary<string, object>;
                    if (o == null) continue;
                    object otxt;
                    if (!o.TryGetValue("textIt", out otxt) || otxt == null) continue;
                    string textIt = Convert.ToString(otxt);
                    string sourceText = o.ContainsKey("sourceText") ? Convert.ToString(o["sourceText"]) : "";
                    // Preferisci sourceText se presente nel file attuale.
                    if (!string.IsNullOrEmpty(sourceText) && rawDict.ContainsKey(sourceText))
                    {
                        rawDict[sourceText] = textIt;
                        changed = true;
                        continue;
                    }
                    // sourceKey = aniimo|<testo originale completo>.
                    string sk = o.ContainsKey("sourceKey") ? Convert.ToString(o["sourceKey"]) : "";
                    if (sk != null && sk.StartsWith("aniimo|", StringComparison.Ordinal))
                    {
                        string src = sk.Substring("aniimo|".Length);
                        if (rawDict.ContainsKey(src))
                        {
                            rawDict[src] = textIt;
                            changed = true;
                        }
                        else if (!string.IsNullOrEmpty(sourceText))
                        {
                            rawDict[sourceText] = textIt;
                            changed = true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(sourceText))
                    {
                        rawDict[sourceText] = textIt;
                        changed = true;
                    }
                }
                // The file is rewritten only when something changed, and then as compact JSON from
                // the serializer.
                if (changed)
                    File.WriteAllText(fileDati, ser.Serialize(rawDict), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Scarica l'overlay dall'hub e lo applica se il gioco usa il formato cache piatto (aniimo).</summary>
        public static void DownloadAndApplyOverlay(string hubBase, string gameId, string fileDati)
        {
            // Does nothing unless the hub, game and data-file arguments are all non-empty.
            if (string.IsNullOrEmpty(hubBase) || string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(fileDati))
                return;
            try
            {
                string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabGameOverlay(gameId));
                var res = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
                if (!res.Ok || string.IsNullOrEmpty(res.BodyText)) return;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var root = ser.DeserializeObject(res.BodyText) as Dictionary<string, object>;
                // The hub response must contain an "overlay" object with a non-empty "version".
                // Only then is the overlay file downloaded over the cached overlay.json and
                // applied.
                if (root == null || !root.ContainsKey("overlay")) return;
                var ov = root["overlay"] as Dictionary<string, object>;
                if (ov == null) return;
                string ver = ov.ContainsKey("version") ? Convert.ToString(ov["version"]) : "";
                if (string.IsNullOrEmpty(ver)) return;
                string file = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.LabGameOverlayFile(gameId));
                string dest = Path.Combine(CacheRoot, gameId, "overlay.json");
                RemoteFileDownloader.DownloadToFile(file, dest, null);
                TryApplyOverlay(gameId, fileDati, hubBase);
            }
            catch { }
        }

        private static LabPatchPage Empty(int skip, int take)
        {
            return new LabPatchPage { Total = 0, Skip = skip, Take = take, Voci = new LabPatchVoce[0] };
        }

        /// <summary>
        /// Returns up to take items starting at skip, with Total counting all matches: 120 matches,
        /// skip 100 and take 50 give items 100–119 and Total 120.
        /// </summary>
        private static LabPatchPage Page(List<LabPatchVoce> matched, int skip, int take)
        {
            int total = matched.Count;
            var outv = new List<LabPatchVoce>();
            for (int i = skip; i < total && outv.Count < take; i++)
                outv.Add(matched[i]);
            return new LabPatchPage { Total = total, Skip = skip, Take = take, Voci = outv.ToArray() };
        }

        /// <summary>
        /// Splitting with an empty separator array splits on any whitespace, so runs of spaces and
        /// newlines collapse: "  a \n b " gives "a b".
        /// </summary>
        private static string NormSpace(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var parts = s.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts).Trim();
        }

        /// <summary>
        /// Escapes backslashes before quotes, so GetDataPath can turn doubled backslashes in stored
        /// paths back into single ones.
        /// </summary>
        private static string J(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
