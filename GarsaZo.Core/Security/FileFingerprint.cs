using System;
using System.IO;
using System.Security.Cryptography;

namespace GarsaZo.Core.Security
{
    /// <summary>Impronta di un file: SHA-256 (hex minuscolo), dimensione, ultima scrittura (tick UTC).</summary>
    public sealed class FileFingerprintInfo
    {
        public string Sha256 { get; set; }
        public long Dimensione { get; set; }
        public long Modificato { get; set; }
    }

    public static class FileFingerprint
    {
        public static string ComputeSha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static FileFingerprintInfo Compute(string path)
        {
            var fi = new FileInfo(path);
            return new FileFingerprintInfo
            {
                Sha256 = ComputeSha256Hex(path),
                Dimensione = fi.Length,
                Modificato = fi.LastWriteTimeUtc.Ticks
            };
        }

        /// <summary>
        /// True when the file on disk still is the recorded one: same length and same SHA-256.
        /// A missing file or a record without a hash never matches.
        /// </summary>
        public static bool Matches(FileFingerprintInfo recorded, string path)
        {
            if (recorded == null || string.IsNullOrEmpty(recorded.Sha256) || !File.Exists(path)) return false;
            if (new FileInfo(path).Length != recorded.Dimensione) return false;
            return string.Equals(ComputeSha256Hex(path), recorded.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
