/*
 * Fetches the latest launcher or game release manifest from a hub's v2 API and turns the JSON into
 * a SignedReleaseInfo, a canonical text and a signed flag. Fetch downloads to a uniquely named
 * temporary file, reads it and deletes it even when parsing throws. Parse also works on JSON
 * already in hand. Parsing verifies nothing: callers pass the result to RequireValid, which hands
 * the check to SignedReleaseVerifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Downloader = GarsaZo.Core.Http.RemoteFileDownloader;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// Canonical and Signed are informational. RequireValid decides from Info's KeyId and Signature
    /// and rebuilds the payload from Info's fields, so neither property affects verification.
    /// </summary>
    public sealed class SignedManifestApiResult
    {
        public SignedReleaseInfo Info { get; set; }
        public string Canonical { get; set; }
        public bool Signed { get; set; }
        public string RawJson { get; set; }
    }

    /// <summary>Client read-only verso le API v2 del Hub (manifest firmati).</summary>
    public static class SignedManifestApi
    {
        /// <summary>
        /// Used whenever the hub argument is blank.
        /// </summary>
        public const string DefaultHub = "https://hub.example";

        public static string LauncherLatestUrl(string hub)
        {
            return TrimHub(hub) + "/api/v2/launcher/latest";
        }

        public static string GameLatestUrl(string hub, string gameId)
        {
            // The game id is escaped so slashes or spaces in it cannot change the path; null gives
            // an empty segment, i.e. "/games//latest".
            return TrimHub(hub) + "/api/v2/games/" + Uri.EscapeDataString(gameId ?? "") + "/latest";
        }

        public static SignedManifestApiResult FetchLauncherLatest(string hub)
        {
            return Fetch(LauncherLatestUrl(hub));
        }

        public static SignedManifestApiResult FetchGameLatest(string hub, string gameId)
        {
            return Fetch(GameLatestUrl(hub, gameId));
        }

        public static SignedManifestApiResult Fetch(string url)
        {
            // A GUID in the name keeps parallel fetches from sharing a temporary file.
            var path = Path.Combine(Path.GetTempPath(), "itapatch-sm-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Downloader.DownloadToFile(url, path, null);
                var json = File.ReadAllText(path);
                return Parse(json);
            }
            finally
            {
                // Deletion errors are swallowed so they cannot replace the parse result or the
                // download exception.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Throws on empty text, a non-object root or a missing "manifest" object. Release fields
        /// come from "manifest", while keyId and signature come from the top level.
        /// </summary>
        public static SignedManifestApiResult Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("Risposta signed-manifest vuota.");

            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("JSON signed-manifest non valido.");

            Dictionary<string, object> manifest = null;
            object mObj;
            if (root.TryGetValue("manifest", out mObj))
                manifest = mObj as Dictionary<string, object>;
            if (manifest == null) throw new InvalidOperationException("Manca manifest nello signed-manifest.");

            var info = new SignedReleaseInfo
            {
                Type = Str(manifest, "type"),
                GameId = Str(manifest, "gameId"),
                Version = Str(manifest, "version"),
                SizeBytes = Long(manifest, "sizeBytes"),
                Sha256 = Str(manifest, "sha256"),
                DownloadUrl = Str(manifest, "downloadUrl"),
                CreatedAt = Str(manifest, "createdAt"),
                KeyId = Str(root, "keyId"),
                Signature = Str(root, "signature")
            };

            // Defaults to whether both keyId and signature are present. A "signed" value that is a
            // bool, or a string parsing as one, overrides the default; any other value leaves it.
            var signed = info.HasSignatureFields;
            object signedObj;
            if (root.TryGetValue("signed", out signedObj) && signedObj != null)
            {
                if (signedObj is bool) signed = (bool)signedObj;
                else
                {
                    bool b;
                    if (bool.TryParse(Convert.ToString(signedObj), out b)) signed = b;
                }
            }

            // A missing or empty "canonical" field is rebuilt from the parsed fields with
            // CanonicalManifest.
            var canonical = Str(root, "canonical");
            if (string.IsNullOrEmpty(canonical))
                canonical = CanonicalManifest.ToUtf8String(
                    info.Type, info.GameId, info.Version, info.SizeBytes, info.Sha256, info.DownloadUrl, info.CreatedAt);

            return new SignedManifestApiResult
            {
                Info = info,
                Canonical = canonical,
                Signed = signed,
                RawJson = json
            };
        }

        /// <summary>Verifica firma se presente; se non firmato e policy strict → assenza firma.</summary>
        public static void RequireValid(SignedManifestApiResult result)
        {
            if (result == null || result.Info == null) throw new InvalidOperationException("Signed-manifest assente.");
            SignedReleaseVerifier.RequireValidIfSigned(result.Info);
        }

        private static string TrimHub(string hub)
        {
            // A blank hub falls back to DefaultHub, and trailing slashes are cut so the appended
            // "/api/..." path never has a double slash.
            return (string.IsNullOrWhiteSpace(hub) ? DefaultHub : hub.Trim()).TrimEnd('/');
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // A missing key or null value gives "" rather than null.
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return Convert.ToString(d[key]) ?? "";
        }

        private static long Long(Dictionary<string, object> d, string key)
        {
            // A missing, null or non-numeric value gives 0.
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }
    }
}
