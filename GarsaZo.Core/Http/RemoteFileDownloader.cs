/*
 * Streams a file from an HTTPS URL to disk, reporting progress through a callback as a percentage
 * and a message. The body is written to the destination path plus ".part". The destination is
 * replaced only after the whole body has been read, so a failed transfer leaves an existing
 * destination file untouched. Errors are not caught here and reach the caller as exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Http
{
    /// <summary>Scarico su disco in streaming.</summary>
    public static class RemoteFileDownloader
    {
        /// <param name="report">0-100, descrizione</param>
        public static void DownloadToFile(string url, string destinazione, Action<int, string> report)
        {
            // A null callback is replaced with a no-op, so the report calls below need no null
            // checks.
            if (report == null) report = delegate { };
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("url");

            SecureTransport.EnsureTls();
            SecureTransport.RequireHttpsUrl(url);

            string dir = Path.GetDirectoryName(destinazione);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // A leftover partial file from an earlier attempt is removed before downloading.
            string temp = destinazione + ".part";
            if (File.Exists(temp))
                File.Delete(temp);

            report(5, "Scarico il pacchetto...");

            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(30);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("GarsaZo/1.4");

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed rather than held in memory.
                using (HttpResponseMessage response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    // A non-2xx status throws, leaving no partial file behind.
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;

                    using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream output = File.Create(temp))
                    {
                        byte[] buffer = new byte[65536];
                        long readTotal = 0;
                        int read;
                        int lastPct = -1;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            readTotal += read;
                            if (total.HasValue && total.Value > 0)
                            {
                                // Maps the bytes read onto the range 5 to 95. For example, 50 MB
                                // of 100 MB gives 5 + 45 = 50. The value is capped at 95 so that
                                // 100 is reported only after the move, and a report is sent only
                                // when the integer changes.
                                int pct = (int)(5 + 90.0 * readTotal / total.Value);
                                if (pct > 95) pct = 95;
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    report(pct, "Scarico... " + FormatSize(readTotal) + " / " + FormatSize(total.Value));
                                }
                            }
                            else if (readTotal % (512 * 1024) < buffer.Length)
                            {
                                // Without a known length the percentage stays at 40. A report
                                // fires whenever readTotal lands within one buffer length past a
                                // multiple of 512 KB, roughly once per 512 KB.
                                report(40, "Scarico... " + FormatSize(readTotal));
                            }
                        }
                    }
                }
            }

            // File.Move does not overwrite an existing file, so the old destination is deleted
            // first.
            if (File.Exists(destinazione))
                File.Delete(destinazione);
            File.Move(temp, destinazione);
            report(100, "Download completato.");
        }

        /// <summary>
        /// Uses binary units with at most one decimal place. For example, 1536 gives "1.5 KB" and
        /// 3,145,728 gives "3 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
        }
    }
}
