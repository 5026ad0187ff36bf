// Part of the small working replacement of the hub for tests and local runs: the catalog from the
// data folder, its package files, the signed v2 release manifests and the admin game visibility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using GarsaZo.Core.Security;

namespace GarsaZo.Hub
{
    public sealed partial class HubServer
    {
        private const string GameReleaseType = "game-release";
        private const string LauncherReleaseType = "launcher-release";
        private const string LauncherManifestId = "launcher";

        /// <summary>Visibility set by an admin, by lower-case game id; other games keep the catalog's flag.</summary>
        private readonly Dictionary<string, bool> _gamePublic = new Dictionary<string, bool>();
        private byte[] _signKey;

        private string BaseUrl { get { return _settings.Url.TrimEnd('/'); } }

        private HubResponse GetCatalog(HubRequest r)
        {
            return HubResponse.Json(200, LoadCatalog());
        }

        private HubResponse GetFile(HubRequest r)
        {
            string path = DataFile(r.Param("name"));
            if (path == null) throw new HubError(404, "File non trovato.");
            return HubResponse.Bytes(200, File.ReadAllBytes(path), "application/octet-stream");
        }

        private HubResponse GetGameLatest(HubRequest r)
        {
            string id = r.Param("gameId").Trim();
            foreach (Dictionary<string, object> game in Games(LoadCatalog()))
            {
                if (!string.Equals(EntryStr(game, "id"), id, StringComparison.OrdinalIgnoreCase)) continue;
                Dictionary<string, object> lingua = ItalianLingua(game);
                if (lingua == null || EntryStr(lingua, "url").Length == 0) break;
                return HubResponse.Json(200, Manifest(GameReleaseType, EntryStr(game, "id"), lingua));
            }
            throw new HubError(404, "Nessuna traduzione pubblicata per questo gioco.");
        }

        private HubResponse GetLauncherLatest(HubRequest r)
        {
            object o;
            Dictionary<string, object> launcher = LoadCatalog().TryGetValue("launcher", out o) ? o as Dictionary<string, object> : null;
            if (launcher == null || EntryStr(launcher, "url").Length == 0) throw new HubError(404, "Nessun launcher pubblicato.");
            return HubResponse.Json(200, Manifest(LauncherReleaseType, LauncherManifestId, launcher));
        }

        private HubResponse AdminListGames(HubRequest r)
        {
            RequireAdmin(r);
            List<object> list = new List<object>();
            foreach (Dictionary<string, object> game in Games(LoadCatalog()))
                list.Add(Obj("id", EntryStr(game, "id"), "nome", EntryStr(game, "nome"), "pubblico", game["pubblico"]));
            return HubResponse.Json(200, Obj("games", list));
        }

        private HubResponse AdminSetGamePublic(HubRequest r)
        {
            RequireAdmin(r);
            string id = r.Param("gameId").Trim();
            object value;
            if (!r.Json.TryGetValue("pubblico", out value) || !(value is bool))
                throw new HubError(400, "Indica se il gioco è pubblico (true o false).");
            foreach (Dictionary<string, object> game in Games(LoadCatalog()))
            {
                if (!string.Equals(EntryStr(game, "id"), id, StringComparison.OrdinalIgnoreCase)) continue;
                lock (_sync) _gamePublic[id.ToLowerInvariant()] = (bool)value;
                return HubResponse.Json(200, Obj("id", EntryStr(game, "id"), "pubblico", (bool)value));
            }
            throw new HubError(404, "Gioco non trovato nel catalogo.");
        }

        /// <summary>
        /// catalogo.json of the data folder, read on each call, with "hub" set to this server, each
        /// game's "pubblico" as the admin set it, and each release entry (languages and launcher)
        /// filled from its package file and signed when a key is configured.
        /// </summary>
        private Dictionary<string, object> LoadCatalog()
        {
            string path = Path.Combine(_settings.DataDir, "catalogo.json");
            if (_settings.DataDir.Length == 0 || !File.Exists(path)) throw new HubError(404, "Catalogo non disponibile.");
            Dictionary<string, object> root;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                root = js.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch (ArgumentException) { root = null; }
            catch (InvalidOperationException) { root = null; }
            if (root == null) throw new HubError(500, "catalogo.json non valido.");

            root["hub"] = BaseUrl;
            object o;
            Dictionary<string, object> launcher = root.TryGetValue("launcher", out o) ? o as Dictionary<string, object> : null;
            if (launcher != null) FillRelease(launcher, LauncherReleaseType, LauncherManifestId);
            foreach (Dictionary<string, object> game in Games(root))
            {
                string id = EntryStr(game, "id");
                bool pub;
                lock (_sync)
                {
                    if (!_gamePublic.TryGetValue(id.ToLowerInvariant(), out pub)) pub = CatalogFlag(game);
                }
                game["pubblico"] = pub;
                if (game.TryGetValue("lingue", out o) && o is IEnumerable)
                    foreach (object l in (IEnumerable)o)
                    {
                        Dictionary<string, object> lingua = l as Dictionary<string, object>;
                        if (lingua != null) FillRelease(lingua, GameReleaseType, id);
                    }
            }
            return root;
        }

        /// <summary>
        /// An entry whose url names a file of the data folder (its last path segment) gets that
        /// file's URL on this server, sha256 and sizeBytes, and createdAt from its write time when
        /// blank. Signatures found in the data are dropped; with a key configured, an entry with a
        /// url is signed over CanonicalManifest's text.
        /// </summary>
        private void FillRelease(Dictionary<string, object> entry, string type, string id)
        {
            string url = EntryStr(entry, "url");
            string name = url.Substring(url.LastIndexOf('/') + 1);
            int query = name.IndexOfAny(new[] { '?', '#' });
            if (query >= 0) name = name.Substring(0, query);
            string file = DataFile(Uri.UnescapeDataString(name));
            if (file != null)
            {
                FileInfo info = new FileInfo(file);
                url = BaseUrl + "/files/" + Uri.EscapeDataString(info.Name);
                entry["url"] = url;
                entry["sha256"] = FileFingerprint.ComputeSha256Hex(file);
                entry["sizeBytes"] = info.Length;
                if (EntryStr(entry, "createdAt").Length == 0) entry["createdAt"] = Iso(info.LastWriteTimeUtc);
            }
            entry.Remove("keyId");
            entry.Remove("signature");
            if (_settings.SignSeed == null || url.Length == 0) return;
            byte[] payload = CanonicalManifest.ToUtf8Bytes(type, id, EntryStr(entry, "versione"), SizeOf(entry),
                EntryStr(entry, "sha256"), url, EntryStr(entry, "createdAt"));
            entry["keyId"] = _settings.KeyId;
            entry["signature"] = ManifestIntegrity.SignEd25519Hex(payload, SignKey());
        }

        /// <summary>The v2 body: the manifest fields of a filled release entry and its signature.</summary>
        private static Dictionary<string, object> Manifest(string type, string id, Dictionary<string, object> entry)
        {
            Dictionary<string, object> manifest = Obj("type", type, "gameId", id, "version", EntryStr(entry, "versione"),
                "sizeBytes", SizeOf(entry), "sha256", EntryStr(entry, "sha256"), "downloadUrl", EntryStr(entry, "url"),
                "createdAt", EntryStr(entry, "createdAt"));
            bool signed = EntryStr(entry, "signature").Length > 0;
            Dictionary<string, object> body = Obj("manifest", manifest);
            if (signed)
            {
                body["keyId"] = EntryStr(entry, "keyId");
                body["signature"] = EntryStr(entry, "signature");
            }
            body["signed"] = signed;
            body["canonical"] = CanonicalManifest.ToUtf8String(type, id, EntryStr(entry, "versione"), SizeOf(entry),
                EntryStr(entry, "sha256"), EntryStr(entry, "url"), EntryStr(entry, "createdAt"));
            return body;
        }

        private byte[] SignKey()
        {
            lock (_sync)
            {
                if (_signKey == null)
                {
                    byte[] publicKey;
                    ManifestIntegrity.KeyPairFromSeed(_settings.SignSeed, out publicKey, out _signKey);
                }
                return _signKey;
            }
        }

        /// <summary>A plain file name inside the data folder that exists, else null.</summary>
        private string DataFile(string name)
        {
            if (_settings.DataDir.Length == 0 || string.IsNullOrEmpty(name) || name == "." || name == ".."
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                return null;
            string path = Path.Combine(_settings.DataDir, name);
            return File.Exists(path) ? path : null;
        }

        private static IEnumerable<Dictionary<string, object>> Games(Dictionary<string, object> root)
        {
            object o;
            if (!root.TryGetValue("giochi", out o) || !(o is IEnumerable)) yield break;
            foreach (object g in (IEnumerable)o)
            {
                Dictionary<string, object> game = g as Dictionary<string, object>;
                if (game != null && EntryStr(game, "id").Length > 0) yield return game;
            }
        }

        /// <summary>The language with codice IT (or it-IT), else the first one.</summary>
        private static Dictionary<string, object> ItalianLingua(Dictionary<string, object> game)
        {
            object o;
            if (!game.TryGetValue("lingue", out o) || !(o is IEnumerable)) return null;
            Dictionary<string, object> first = null;
            foreach (object l in (IEnumerable)o)
            {
                Dictionary<string, object> lingua = l as Dictionary<string, object>;
                if (lingua == null) continue;
                if (first == null) first = lingua;
                string code = EntryStr(lingua, "codice");
                if (code.Equals("IT", StringComparison.OrdinalIgnoreCase) || code.Equals("it-IT", StringComparison.OrdinalIgnoreCase))
                    return lingua;
            }
            return first;
        }

        /// <summary>The catalog's own "pubblico": missing means true; a bool, a non-zero number or "true".</summary>
        private static bool CatalogFlag(Dictionary<string, object> game)
        {
            object v;
            if (!game.TryGetValue("pubblico", out v) || v == null) return true;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            int n;
            if (int.TryParse(s, out n)) return n != 0;
            return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static long SizeOf(Dictionary<string, object> entry)
        {
            object v;
            if (!entry.TryGetValue("sizeBytes", out v) || v == null) return 0;
            long n;
            return long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private static string EntryStr(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
