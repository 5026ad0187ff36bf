/*
 * Wraps HttpClient for blocking calls to the hub. CombineUrl joins a base address and a path.
 * SendJson sends one request with an optional bearer token and JSON body, and returns the status,
 * the body text and an error message. GetBytes fetches a raw body and returns null on any failure.
 * Both request methods call SecureTransport.EnsureTls, and also SecureTransport.RequireHttpsUrl
 * when the URL is not blank, then block on the async HttpClient call. TryExtractJsonError pulls
 * the server's "error" text out of a failed body so callers can show it.
 */
using System;
using System.Net.Http;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Outcome of SendJson. Ok mirrors IsSuccessStatusCode (a 2xx status). Status is 0 when no
    /// response was obtained. Error is set only when Ok is false.
    /// </summary>
    public sealed class ApiJsonResult
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string BodyText { get; set; }
        public string Error { get; set; }
    }

    /// <summary>HTTP senza System.Net.WebClient (niente warning di deprecazione su .NET moderno).</summary>
    public static class LauncherHttpClient
    {
        public const int JsonTimeoutSeconds = 25;
        public const int BytesTimeoutSeconds = 40;

        /// <summary>
        /// Runs once, before the class is first used. Each request method still calls EnsureTls
        /// again before sending.
        /// </summary>
        static LauncherHttpClient()
        {
            SecureTransport.EnsureTls();
        }

        public static string CombineUrl(string hubBase, string path)
        {
            string b = (hubBase ?? "").TrimEnd('/');
            string p = path ?? "";
            if (!p.StartsWith("/", StringComparison.Ordinal))
                p = "/" + p;
            return b + p;
        }

        public static ApiJsonResult SendJson(string method, string absoluteUrl, string jsonBody,
            string bearerToken, int timeoutSec = JsonTimeoutSeconds)
        {
            ApiJsonResult res = new ApiJsonResult { Ok = false, Status = 0, BodyText = "", Error = "" };
            // A null or empty verb falls back to GET.
            string verb = string.IsNullOrEmpty(method) ? "GET" : method;
            try
            {
                SecureTransport.EnsureTls();
                // A blank URL skips the HTTPS check. Any exception from building or sending the
                // request ends in the catch below.
                if (!string.IsNullOrWhiteSpace(absoluteUrl))
                    SecureTransport.RequireHttpsUrl(absoluteUrl);

                // A new client is created and disposed for every call, so the timeout set below
                // applies only to this request.
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(timeoutSec);
                    using (HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(verb), absoluteUrl))
                    {
                        if (!string.IsNullOrEmpty(bearerToken))
                            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
                        // A null body sends no content at all. An empty string still sends an
                        // empty application/json body.
                        if (jsonBody != null)
                            msg.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

                        HttpResponseMessage response = http.SendAsync(msg).GetAwaiter().GetResult();
                        res.Status = (int)response.StatusCode;
                        res.Ok = response.IsSuccessStatusCode;
                        // A failure while reading the body is swallowed, so the status code
                        // already read is still returned.
                        try { res.BodyText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? ""; }
                        catch { res.BodyText = ""; }
                        if (!res.Ok)
                        {
                            string parsed = TryExtractJsonError(res.BodyText);
                            // When the body has no "error" string, the raw body is used as the
                            // message, which may be empty.
                            res.Error = string.IsNullOrEmpty(parsed) ? res.BodyText : parsed;
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including a timeout or a rejected non-HTTPS URL, ends here. The
                // result reports status 0 and the fixed connection message.
                res.Ok = false;
                res.Status = 0;
                res.Error = "Nessuna risposta dal sito. Controlla la connessione.";
            }
            return res;
        }

        /// <summary>
        /// Returns the body bytes only for a 2xx response. A non-success status and any exception
        /// both give null, so callers cannot tell them apart.
        /// </summary>
        public static byte[] GetBytes(string absoluteUrl, string bearerToken, int timeoutSeconds = BytesTimeoutSeconds)
        {
            try
            {
                SecureTransport.EnsureTls();
                if (!string.IsNullOrWhiteSpace(absoluteUrl))
                    SecureTransport.RequireHttpsUrl(absoluteUrl);

                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                    if (!string.IsNullOrEmpty(bearerToken))
                        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
                    var resp = http.GetAsync(absoluteUrl).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) return null;
                    return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the first "error" key (case-insensitive) and returns the following quoted text
        /// without unescaping: {"error":"a\"b"} yields a\"b. Returns "" when the value after the
        /// colon is not a quoted string (null or a number, say) or the quote is never closed.
        /// </summary>
        public static string TryExtractJsonError(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int i = text.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            // The first ':' after the key is taken, so whitespace between the key and the colon is
            // tolerated.
            int colon = text.IndexOf(':', i);
            if (colon < 0) return "";
            int q1 = colon + 1;
            while (q1 < text.Length && char.IsWhiteSpace(text[q1])) q1++;
            if (q1 >= text.Length || text[q1] != '"') return "";
            int q2 = q1 + 1;
            while (q2 < text.Length)
            {
                // A backslash skips the character after it, so an escaped quote does not end the
                // value.
                if (text[q2] == '\\' && q2 + 1 < text.Length) { q2 += 2; continue; }
                if (text[q2] == '"') break;
                q2++;
            }
            // Reaching the end without a closing quote gives "" rather than a partial value.
            if (q2 >= text.Length) return "";
            return text.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
