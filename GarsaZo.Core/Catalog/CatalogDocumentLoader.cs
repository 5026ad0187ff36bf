/*
 * Turns catalog JSON text into a tree of CatalogDocument, CatalogGame, CatalogLingua and
 * CatalogMotore objects. LoadFile reads the file as UTF-8 and hands the text to Parse. Parse
 * deserializes it with JavaScriptSerializer into nested dictionaries and copies each key onto the
 * matching property by hand; keys mix snake_case and camelCase. The top-level launcher object and
 * each game's patch_precedente and versione_gioco objects are flattened into plain properties.
 * Four small helpers read the values and return null, 0, an empty array or true instead of
 * throwing when a key is missing or has the wrong type.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Catalog {
    /// <summary>
    /// Filled by Parse from one object in a game's lingue array. Missing or null string keys stay
    /// null, missing arrays become empty, SizeBytes falls to 0, and Motore stays null unless a
    /// motore object is present.
    /// </summary>
    public sealed class CatalogLingua {
        public string Codice { get; set; }
        public string Nome { get; set; }
        public string Versione { get; set; }
        public string Sha256 { get; set; }
        public string Url { get; set; }
        public long SizeBytes { get; set; }
        public string CreatedAt { get; set; }
        public string KeyId { get; set; }
        public string Signature { get; set; }
        public string Nota { get; set; }
        public string GameMinVersion { get; set; }
        public string[] Passi { get; set; }
        public string[] Modifiche { get; set; }
        public string[] FileAttesi { get; set; }
        public string[] ModificaEsistenti { get; set; }
        public CatalogMotore Motore { get; set; }
    }

    /// <summary>
    /// Built only from a motore object inside a language entry; the three numeric fields read as 0
    /// when their keys are missing or cannot be converted.
    /// </summary>
    public sealed class CatalogMotore {
        public string Tipo { get; set; }
        public string File { get; set; }
        public string Destinazione { get; set; }
        public string Upstream { get; set; }
        public long HeaderSize { get; set; }
        public long DataOfs { get; set; }
        public int SlotSize { get; set; }
    }

    /// <summary>
    /// Built from one element of giochi; the PatchPrecedente* and VersioneGioco* properties stay
    /// null when the patch_precedente or versione_gioco objects are absent or are not objects.
    /// </summary>
    public sealed class CatalogGame {
        public string Id { get; set; }
        public string Nome { get; set; }
        public string Edizione { get; set; }
        public string Processo { get; set; }
        public string Eseguibile { get; set; }
        public string Sonda { get; set; }
        public string CartellaFiltro { get; set; }
        public string[] PercorsiNoti { get; set; }
        public string VersioneGiocoTipo { get; set; }
        public string VersioneGiocoPercorso { get; set; }
        public string VersioneGiocoCerca { get; set; }
        public string Sfondo { get; set; }
        public string Scatti { get; set; }
        public string Glossario { get; set; }
        public string Rischio { get; set; }
        public string ComeFunziona { get; set; }
        /// <summary>
        /// Parse always sets this through BoolDefaultTrue, so the initializer only matters for
        /// instances not built by Parse.
        /// </summary>
        public bool Pubblico { get; set; } = true;
        public string[] Avvertenze { get; set; }
        public string[] PakOriginali { get; set; }
        public string[] PatchPrecedenteFileSpia { get; set; }
        public string PatchPrecedenteBackup { get; set; }
        public string PatchPrecedenteDescrizione { get; set; }
        public CatalogLingua[] Lingue { get; set; }
    }

    /// <summary>
    /// The Launcher* properties come from the top-level launcher object and keep their defaults
    /// (null, 0) when it is missing; after Parse, Giochi is never null.
    /// </summary>
    public sealed class CatalogDocument {
        public string Hub { get; set; }
        public CatalogGame[] Giochi { get; set; }
        public string LauncherVersione { get; set; }
        public string LauncherUrl { get; set; }
        public string LauncherSha256 { get; set; }
        public long LauncherSizeBytes { get; set; }
        public string LauncherCreatedAt { get; set; }
        public string LauncherKeyId { get; set; }
        public string LauncherSignature { get; set; }
    }

    /// <summary>Parse catalog.json (hub) into typed objects.</summary>
    public static class CatalogDocumentLoader {
        /// <summary>
        /// Returns null for an empty path or a file that does not exist; a read error on an
        /// existing file, or invalid JSON passed on to Parse, surfaces as an exception.
        /// </summary>
        public static CatalogDocument LoadFile(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string json = File.ReadAllText(path, Encoding.UTF8);
            return Parse(json);
        }

        public static CatalogDocument Parse(string json) {
            if (string.IsNullOrEmpty(json)) return null;
            // MaxJsonLength is raised because the serializer otherwise throws on input longer than
            // its default limit.
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // DeserializeObject yields Dictionary<string, object> for JSON objects and arrays for
            // JSON arrays, so a top-level array or scalar fails this cast and Parse returns null.
            Dictionary<string, object> root = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return null;

            // Giochi starts as an empty array so callers get an empty list, not null, when giochi
            // is missing or is not a list.
            CatalogDocument doc = new CatalogDocument {
                Hub = Str(root, "hub"),
                Giochi = new CatalogGame[0]
            };

            if (root.TryGetValue("launcher", out object launcherObj)) {
                Dictionary<string, object> launcher = launcherObj as Dictionary<string, object>;
                if (launcher != null) {
                    doc.LauncherVersione = Str(launcher, "versione");
                    doc.LauncherUrl = Str(launcher, "url");
                    doc.LauncherSha256 = Str(launcher, "sha256");
                    doc.LauncherSizeBytes = Long(launcher, "sizeBytes");
                    doc.LauncherCreatedAt = Str(launcher, "createdAt");
                    doc.LauncherKeyId = Str(launcher, "keyId");
                    doc.LauncherSignature = Str(launcher, "signature");
                }
            }

            // A string is also IEnumerable, but its characters fail the dictionary cast below, so
            // a string value here still ends as zero games.
            if (!root.TryGetValue("giochi", out object games) || !(games is System.Collections.IEnumerable enumerable)) {
                return doc;
            }

            List<CatalogGame> list = new List<CatalogGame>();
            foreach (object item in enumerable) {
                Dictionary<string, object> g = item as Dictionary<string, object>;
                // Entries that are not objects are skipped silently.
                if (g == null) continue;
                CatalogGame game = new CatalogGame {
                    Id = Str(g, "id"),
                    Nome = Str(g, "nome"),
                    Edizione = Str(g, "edizione"),
                    Processo = Str(g, "processo"),
                    Eseguibile = Str(g, "eseguibile"),
                    Sonda = Str(g, "sonda"),
                    CartellaFiltro = Str(g, "cartella_filtro"),
                    PercorsiNoti = StrArray(g, "percorsi_noti"),
                    Sfondo = Str(g, "sfondo"),
                    Scatti = Str(g, "scatti"),
                    Glossario = Str(g, "glossario"),
                    Rischio = Str(g, "rischio"),
                    ComeFunziona = Str(g, "come_funziona"),
                    Avvertenze = StrArray(g, "avvertenze"),
                    PakOriginali = StrArray(g, "pak_originali"),
                    Lingue = new CatalogLingua[0],
                    Pubblico = BoolDefaultTrue(g, "pubblico")
                };

                if (g.TryGetValue("patch_precedente", out object ppObj)) {
                    Dictionary<string, object> pp = ppObj as Dictionary<string, object>;
                    if (pp != null) {
                        game.PatchPrecedenteFileSpia = StrArray(pp, "file_spia");
                        game.PatchPrecedenteBackup = Str(pp, "backup");
                        game.PatchPrecedenteDescrizione = Str(pp, "descrizione");
                    }
                }

                if (g.TryGetValue("versione_gioco", out object vgObj)) {
                    Dictionary<string, object> vg = vgObj as Dictionary<string, object>;
                    if (vg != null) {
                        game.VersioneGiocoTipo = Str(vg, "tipo");
                        game.VersioneGiocoPercorso = Str(vg, "percorso");
                        game.VersioneGiocoCerca = Str(vg, "cerca");
                    }
                }

                if (g.TryGetValue("lingue", out object lingueObj) && lingueObj is System.Collections.IEnumerable lingueEnum) {
                    List<CatalogLingua> linList = new List<CatalogLingua>();
                    foreach (object li in lingueEnum) {
                        Dictionary<string, object> d = li as Dictionary<string, object>;
                        if (d == null) continue;
                        // GameMinVersion prefers gameMinVersion and falls back to
                        // versione_gioco_richiesta when the first is absent or null. Modifiche is
                        // passed through PublicNoteSanitizer.CleanAll before it is stored.
                        CatalogLingua lingua = new CatalogLingua {
                            Codice = Str(d, "codice"),
                            Nome = Str(d, "nome"),
                            Versione = Str(d, "versione"),
                            Sha256 = Str(d, "sha256"),
                            Url = Str(d, "url"),
                            SizeBytes = Long(d, "sizeBytes"),
                            CreatedAt = Str(d, "createdAt"),
                            KeyId = Str(d, "keyId"),
                            Signature = Str(d, "signature"),
                            Nota = Str(d, "nota"),
                            GameMinVersion = Str(d, "gameMinVersion") ?? Str(d, "versione_gioco_richiesta"),
                            Passi = StrArray(d, "passi"),
                            Modifiche = PublicNoteSanitizer.CleanAll(StrArray(d, "modifiche")),
                            FileAttesi = StrArray(d, "file_attesi"),
                            ModificaEsistenti = StrArray(d, "modifica_esistenti"),
                        };
                        if (d.TryGetValue("motore", out object mObj)) {
                            Dictionary<string, object> m = mObj as Dictionary<string, object>;
                            if (m != null) {
                                lingua.Motore = new CatalogMotore {
                                    Tipo = Str(m, "tipo"),
                                    File = Str(m, "file"),
                                    Destinazione = Str(m, "destinazione"),
                                    Upstream = Str(m, "upstream"),
                                    HeaderSize = Long(m, "header_size"),
                                    DataOfs = Long(m, "data_ofs"),
                                    SlotSize = (int)Long(m, "slot_size")
                                };
                            }
                        }
                        linList.Add(lingua);
                    }
                    game.Lingue = linList.ToArray();
                }

                // A game whose id is missing or empty is dropped only here, after its languages
                // were parsed. Languages have no such check, so an entry without codice is kept.
                if (!string.IsNullOrEmpty(game.Id)) list.Add(game);
            }
            doc.Giochi = list.ToArray();
            return doc;
        }

        /// <summary>
        /// Any present, non-null value goes through Convert.ToString, so a JSON number 3 becomes
        /// "3" and true becomes "True"; an absent key or a JSON null gives null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key) {
            return d == null || !d.TryGetValue(key, out object v) || v == null ? null : System.Convert.ToString(v);
        }

        /// <summary>
        /// Missing, null or unrecognised values count as true. A bool is used as is. Integer text
        /// is tried next (0 is false, 2 is true), then "true"/"false" text, so "no" or 1.5 yields
        /// true.
        /// </summary>
        private static bool BoolDefaultTrue(Dictionary<string, object> d, string key) {
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return true;
            if (v is bool b) return b;
            if (int.TryParse(System.Convert.ToString(v), out int i)) return i != 0;
            if (bool.TryParse(System.Convert.ToString(v), out bool parsed)) return parsed;
            return true;
        }

        /// <summary>
        /// Convert.ToInt64 accepts the numeric types the serializer produces and numeric strings as
        /// well, so "1024" reads as 1024 and fractional values are rounded. Text that cannot
        /// convert, or that overflows a long, gives 0 instead of throwing.
        /// </summary>
        private static long Long(Dictionary<string, object> d, string key) {
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return 0L;
            try {
                return System.Convert.ToInt64(v);
            } catch {
                return 0L;
            }
        }

        private static string[] StrArray(Dictionary<string, object> d, string key) {
            // The v is string test is needed because a string is itself IEnumerable and would
            // otherwise split into single characters; a scalar string therefore yields an empty
            // array, just as a missing key does.
            if (d == null || !d.TryGetValue(key, out object v) || !(v is System.Collections.IEnumerable enumerable) || v is string) {
                return new string[0];
            }
            List<string> list = new List<string>();
            foreach (object item in enumerable) {
                // Null elements are dropped, so ["a", null, 2] becomes ["a", "2"].
                if (item != null) list.Add(System.Convert.ToString(item));
            }
            return list.ToArray();
        }
    }
}
