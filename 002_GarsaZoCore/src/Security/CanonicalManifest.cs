using System.Globalization;
using System.Text;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// The exact text a release signature covers: seven "name=value" lines, each ending in '\n',
    /// in this order: type, gameId, version, sizeBytes, sha256, downloadUrl, createdAt. Null is
    /// written as "", values are taken as given, the size in invariant culture. The bytes are the
    /// UTF-8 of that text, without BOM.
    /// </summary>
    public static class CanonicalManifest
    {
        public static string ToUtf8String(string type, string gameId, string version, long sizeBytes,
            string sha256, string downloadUrl, string createdAt)
        {
            var sb = new StringBuilder();
            sb.Append("type=").Append(type ?? "").Append('\n');
            sb.Append("gameId=").Append(gameId ?? "").Append('\n');
            sb.Append("version=").Append(version ?? "").Append('\n');
            sb.Append("sizeBytes=").Append(sizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("sha256=").Append(sha256 ?? "").Append('\n');
            sb.Append("downloadUrl=").Append(downloadUrl ?? "").Append('\n');
            sb.Append("createdAt=").Append(createdAt ?? "").Append('\n');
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
