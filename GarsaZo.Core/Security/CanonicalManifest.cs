using System.Globalization;
using System.Text;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// The exact text a release signature covers: seven "name=value" lines, each ending in '\n',
    /// in this order: type, gameId, version, sizeBytes, sha256, downloadUrl, createdAt. Null is
    /// written as "", every value is trimmed, gameId and sha256 are also lowercased (as the v2 API
    /// and PackageIntegrity.CanonicalBytes treat them), the size is in invariant culture. The
    /// bytes are the UTF-8 of that text, without BOM.
    /// </summary>
    public static class CanonicalManifest
    {
        public static string ToUtf8String(string type, string gameId, string version, long sizeBytes,
            string sha256, string downloadUrl, string createdAt)
        {
            var sb = new StringBuilder();
            sb.Append("type=").Append((type ?? "").Trim()).Append('\n');
            sb.Append("gameId=").Append((gameId ?? "").Trim().ToLowerInvariant()).Append('\n');
            sb.Append("version=").Append((version ?? "").Trim()).Append('\n');
            sb.Append("sizeBytes=").Append(sizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("sha256=").Append((sha256 ?? "").Trim().ToLowerInvariant()).Append('\n');
            sb.Append("downloadUrl=").Append((downloadUrl ?? "").Trim()).Append('\n');
            sb.Append("createdAt=").Append((createdAt ?? "").Trim()).Append('\n');
            return sb.ToString();
        }

        public static byte[] ToUtf8Bytes(string type, string gameId, string version, long sizeBytes,
            string sha256, string downloadUrl, string createdAt)
        {
            return new UTF8Encoding(false).GetBytes(
                ToUtf8String(type, gameId, version, sizeBytes, sha256, downloadUrl, createdAt));
        }
    }
}
