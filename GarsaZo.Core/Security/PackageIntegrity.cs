/*
 * Builds, signs, stores and checks a manifest of SHA-256 fingerprints for installed files, kept as
 * risorse\integrity.json under the install root. BuildFromDirectory hashes whichever tracked files
 * exist, and Sign sets KeyId plus an Ed25519 hex signature over CanonicalBytes. WriteFile and
 * ReadFile move the document through a hand-written JSON writer and JavaScriptSerializer.
 * VerifySignature finds the public key in ReleaseKeyring and checks it against the same canonical
 * bytes. Both sides rebuild the payload from Files, so entry order, slash direction and hash case
 * in the JSON do not change what is signed. ReleaseIntegrity separately compares a downloaded
 * file's hash with an expected value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// One tracked file: its relative path (stored with forward slashes by BuildFromDirectory) and
    /// its SHA-256 hex.
    /// </summary>
    public sealed class PackageIntegrityEntry
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// In-memory form of integrity.json; KeyId and Signature stay null until Sign sets them or
    /// ParseJson reads them.
    /// </summary>
    public sealed class PackageIntegrityDocument
    {
        public int SchemaVersion { get; set; }
        public PackageIntegrityEntry[] Files { get; set; }
        public string KeyId { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>Integrità installazione (manifest firmato Ed25519).</summary>
    public static class PackageIntegrity
    {
        /// <summary>
        /// CanonicalBytes always embeds this constant, not the document's own SchemaVersion, in the
        /// first payload line.
        /// </summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// Location of the manifest relative to the install root, with a backslash separator.
        /// </summary>
        public const string RelativePath = "risorse\\integrity.json";

        /// <summary>File tracciati in root + risorse (relativi).</summary>
        public static readonly string[] DefaultTracked = new[]
        {
            @"GarsaZo.exe",
            @"GarsaZo.App.exe",
            @"GarsaZo.Core.dll",
            @"GarsaZo.LegacyPs.dll",
            Path.Combine("risorse", "GarsaZoUpdate.exe"),
        };

        /// <summary>
        /// Produces the bytes that are signed. Entries missing a path or hash are dropped, and the
        /// rest are sorted by normalised path, ignoring case. The output is "schemaVersion=1\n"
        /// followed by one "path hash\n" line per entry, in UTF-8. For example,
        /// {Path="Risorse/GarsaZoUpdate.exe", Sha256=" ABC "} becomes "risorse\garsazoupdate.exe
        /// abc". A null list yields only the header line.
        /// </summary>
        public static byte[] CanonicalBytes(IList<PackageIntegrityEntry> files)
        {
            var list = new List<PackageIntegrityEntry>();
            if (files != null)
            {
                foreach (var f in files)
                {
                    if (f == null || string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Sha256)) continue;
                    list.Add(f);
                }
            }
            list.Sort(delegate(PackageIntegrityEntry a, PackageIntegrityEntry b)
            {
                return string.Compare(NormalizeRel(a.Path), NormalizeRel(b.Path), StringComparison.OrdinalIgnoreCase);
            });
            var sb = new StringBuilder();
            sb.Append("schemaVersion=").Append(SchemaVersion).Append('\n');
            foreach (var f in list)
            {
                sb.Append(NormalizeRel(f.Path)).Append(' ').Append((f.Sha256 ?? "").Trim().ToLowerInvariant()).Append('\n');
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Turns forward slashes into backslashes, strips leading backslashes and lowercases, so
        /// "/Risorse/X.exe" becomes "risorse\x.exe"; null or empty gives "".
        /// </summary>
        public static string NormalizeRel(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            return path.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
        }

        /// <summary>
        /// A null or empty list falls back to DefaultTracked. Files that do not exist under root
        /// are left out without error, so the manifest covers only what was present at build time.
        /// Stored paths are normalised with forward slashes, e.g. "risorse/garsazoupdate.exe", and
        /// hashes are lowercased.
        /// </summary>
        public static PackageIntegrityDocument BuildFromDirectory(string root, string[] trackedRelPaths)
        {
            if (trackedRelPaths == null || trackedRelPaths.Length == 0) trackedRelPaths = DefaultTracked;
            var list = new List<PackageIntegrityEntry>();
            foreach (var rel in trackedRelPaths)
            {
                var full = Path.Combine(root, rel);
                if (File.Exists(full))
                    list.Add(new PackageIntegrityEntry { Path = NormalizeRel(rel).Replace('\\', '/'), Sha256 = FileFingerprint.ComputeSha256Hex(full).ToLowerInvariant() });
            }
            return new PackageIntegrityDocument { SchemaVersion = SchemaVersion, Files = list.ToArray() };
        }

        /// <summary>
        /// Overwrites KeyId and Signature on the given document. KeyId is only recorded, not used
        /// to choose the key, so the caller must pass the private key matching that id for
        /// VerifySignature to succeed later. A key that is not 64 bytes makes SignEd25519 throw.
        /// </summary>
        public static void Sign(PackageIntegrityDocument doc, string keyId, byte[] expandedPrivateKey64)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            doc.KeyId = keyId;
            var payload = CanonicalBytes(doc.Files);
            doc.Signature = ManifestIntegrity.SignEd25519Hex(payload, expandedPrivateKey64);
        }

        /// <summary>
        /// Stops at the first failing step and sets a short code in detail. "unsigned" means KeyId
        /// or Signature is blank, "unknown_keyId" means the keyring lacks the id, "bad_signature"
        /// means the text cannot be decoded, and "verify_failed" means Ed25519 rejects it. detail
        /// stays null on success. Only the signature over the listed hashes is checked here; files
        /// on disk are not rehashed.
        /// </summary>
        public static bool VerifySignature(PackageIntegrityDocument doc, out string detail)
        {
            detail = null;
            if (doc == null || string.IsNullOrWhiteSpace(doc.KeyId) || string.IsNullOrWhiteSpace(doc.Signature))
            {
                detail = "unsigned";
                return false;
            }
            byte[] pub;
            if (!ReleaseKeyring.TryGetPublicKey(doc.KeyId, out pub))
            {
                detail = "unknown_keyId";
                return false;
            }
            byte[] sig;
            try
            {
                // ParseSignature accepts the hex written by Sign as well as base64 forms. A
                // decoded length other than 64 bytes is rejected inside VerifyEd25519 and reported
                // as verify_failed.
                sig = SignedReleaseVerifier.ParseSignature(doc.Signature);
            }
            catch
            {
                detail = "bad_signature";
                return false;
            }
            var payload = CanonicalBytes(doc.Files);
            if (!ManifestIntegrity.VerifyEd25519(payload, pub, sig))
            {
                detail = "verify_failed";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes JSON with fixed indentation. keyId and signature are added only when non-empty,
        /// so an unsigned document has neither field. A null document yields "{}".
        /// </summary>
        public static string ToJson(PackageIntegrityDocument doc)
        {
            if (doc == null) return "{}";
            var sb = new StringBuilder();
            sb.Append("{\n  \"schemaVersion\": ").Append(doc.SchemaVersion).Append(",\n  \"files\": [\n");
            var files = doc.Files ?? new PackageIntegrityEntry[0];
            for (var i = 0; i < files.Length; i++)
            {
                var f = files[i];
                sb.Append("    {\"path\": ").Append(J(f.Path)).Append(", \"sha256\": ").Append(J(f.Sha256)).Append("}");
                if (i + 1 < files.Length) sb.Append(',');
                sb.Append('\n');
            }
            sb.Append("  ]");
            if (!string.IsNullOrEmpty(doc.KeyId)) sb.Append(",\n  \"keyId\": ").Append(J(doc.KeyId));
            if (!string.IsNullOrEmpty(doc.Signature)) sb.Append(",\n  \"signature\": ").Append(J(doc.Signature));
            sb.Append("\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for empty text or a non-object root; syntactically broken JSON throws from
        /// the serializer. A missing schemaVersion keeps the default 1, and a non-numeric one is
        /// ignored. Non-object file entries are skipped, and entries lacking path or sha256 keep
        /// null fields, which CanonicalBytes later drops.
        /// </summary>
        public static PackageIntegrityDocument ParseJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            if (root == null) return null;
            var doc = new PackageIntegrityDocument { SchemaVersion = SchemaVersion, Files = new PackageIntegrityEntry[0] };
            object o;
            if (root.TryGetValue("schemaVersion", out o) && o != null)
            {
                try { doc.SchemaVersion = Convert.ToInt32(o); } catch { }
            }
            if (root.TryGetValue("keyId", out o) && o != null) doc.KeyId = Convert.ToString(o);
            if (root.TryGetValue("signature", out o) && o != null) doc.Signature = Convert.ToString(o);
            if (root.TryGetValue("files", out o) && o is System.Collections.IEnumerable)
            {
                var list = new List<PackageIntegrityEntry>();
                foreach (var item in (System.Collections.IEnumerable)o)
                {
                    var row = item as System.Collections.Generic.Dictionary<string, object>;
                    if (row == null) continue;
                    object p, h;
                    row.TryGetValue("path", out p);
                    row.TryGetValue("sha256", out h);
                    list.Add(new PackageIntegrityEntry
                    {
                        Path = p != null ? Convert.ToString(p) : null,
                        Sha256 = h != null ? Convert.ToString(h) : null
                    });
                }
                doc.Files = list.ToArray();
            }
            return doc;
        }

        public static void WriteFile(string root, PackageIntegrityDocument doc)
        {
            var path = Path.Combine(root, RelativePath);
            var dir = Path.GetDirectoryName(path);
            // Creates the risorse folder on first write; the file is then replaced whole, as UTF-8
            // without a byte-order mark.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, ToJson(doc), new UTF8Encoding(false));
        }

        public static PackageIntegrityDocument ReadFile(string root)
        {
            var path = Path.Combine(root, RelativePath);
            // A missing manifest gives null; read or parse errors propagate.
            if (!File.Exists(path)) return null;
            return ParseJson(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Quotes a value for ToJson, escaping backslashes before double quotes, so a\b is written
        /// as "a\\b"; null is written as "".
        /// </summary>
        private static string J(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>Verifica SHA-256 del payload scaricato.</summary>
    public static class ReleaseIntegrity
    {
        /// <summary>Verifica SHA-256 del file scaricato rispetto al valore atteso.</summary>
        public static bool VerifySha256File(string filePath, string expectedSha256)
        {
            // Empty arguments or a missing file give false. The comparison ignores case and
            // whitespace around the expected hash.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(expectedSha256)) return false;
            if (!File.Exists(filePath)) return false;
            return string.Equals(
                FileFingerprint.ComputeSha256Hex(filePath),
                expectedSha256.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        public static string StateFilePath(string statoDir, string giocoId)
        {
            // Builds "<statoDir>\<giocoId>.json", or returns null when either part is empty.
            if (string.IsNullOrEmpty(statoDir) || string.IsNullOrEmpty(giocoId)) return null;
            return Path.Combine(statoDir, giocoId + ".json");
        }
    }
}
