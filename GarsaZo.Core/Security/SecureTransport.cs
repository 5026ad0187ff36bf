/*
 * Guards downloads in two ways. EnsureTls switches the process-wide ServicePointManager protocol
 * to TLS 1.2 once. RequireHttpsUrl throws an InvalidOperationException, with the user message and
 * a bracketed code, unless the URL is HTTPS or points at loopback.
 */
using System;
using System.Net;

namespace GarsaZo.Core.Security
{
    /// <summary>Download solo via HTTPS. Eccezioni loopback per test locali.</summary>
    public static class SecureTransport
    {
        public const string SecurityCodeInsecureUrl = "SECURITY_INSECURE_URL";
        public const string UserMessageInsecureUrl =
            "L'indirizzo del pacchetto non usa HTTPS. Per sicurezza il download e' stato annullato.";

        /// <summary>
        /// Once set, later EnsureTls calls return at once; the protocol setting applies to every
        /// ServicePointManager connection in the process.
        /// </summary>
        private static bool _tlsReady;

        public static void EnsureTls()
        {
            if (_tlsReady) return;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            _tlsReady = true;
        }

        public static void RequireHttpsUrl(string url)
        {
            // A blank URL passes without error. SecurityLoose, or ITAPATCH_ALLOW_HTTP set to "1"
            // or "true", skips all checks.
            if (string.IsNullOrWhiteSpace(url)) return;
            if (SealedInstall.SecurityLoose) return;

            var allow = Environment.GetEnvironmentVariable("ITAPATCH_ALLOW_HTTP");
            if (allow == "1" || string.Equals(allow, "true", StringComparison.OrdinalIgnoreCase)) return;

            Uri uri;
            // Relative or unparsable URLs throw with the ":bad_url" suffix.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
                throw new InvalidOperationException(UserMessageInsecureUrl + " [" + SecurityCodeInsecureUrl + ":bad_url]");

            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return;

            // Plain HTTP to loopback, e.g. port 8080 on localhost, is allowed. Anything else
            // throws with the scheme appended, e.g. "[SECURITY_INSECURE_URL:http]".
            if (IsLoopback(uri)) return;

            throw new InvalidOperationException(UserMessageInsecureUrl + " [" + SecurityCodeInsecureUrl + ":" + uri.Scheme + "]");
        }

        private static bool IsLoopback(Uri uri)
        {
            if (uri == null) return false;
            // Uri.IsLoopback is tried first; the host-name comparisons follow as an extra check.
            if (uri.IsLoopback) return true;
            var host = uri.Host ?? "";
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                   || host == "127.0.0.1" || host == "::1";
        }
    }
}
