/*
 * Wraps a file copy, a text write and a byte read in a retry loop that catches any exception. The
 * delay starts at 50 ms and doubles up to a cap of 2000 ms. With the default 8 attempts the waits
 * are 50, 100, 200, 400, 800, 1600 and 2000 ms, 5150 ms in all, before the last failure is
 * rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Utility I/O con retry (.NET 4.8)
    /// </summary>
    public static class FileRetry
    {
        /// <summary>
        /// Overwrites the destination and recreates its folder on each attempt; with attempts below
        /// 1 nothing is copied and no error is raised.
        /// </summary>
        public static void CopyWithRetry(string src, string dst, int attempts = 8)
        {
            int delay = 50;
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    string dir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.Copy(src, dst, true);
                    return;
                }
                catch
                {
                    // On the final attempt "throw;" rethrows the original exception with its stack
                    // trace.
                    if (i >= attempts) throw;
                    Thread.Sleep(delay);
                    delay = Math.Min(2000, delay * 2);
                }
            }
        }

        public static void WriteTextWithRetry(string path, string text, int attempts = 8)
        {
            int delay = 50;
            UTF8Encoding utf8 = new UTF8Encoding(false);
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Null text is written as an empty file, encoded as UTF-8 without a byte order
                    // mark.
                    File.WriteAllText(path, text ?? "", utf8);
                    return;
                }
                catch
                {
                    if (i >= attempts) throw;
                    Thread.Sleep(delay);
                    delay = Math.Min(2000, delay * 2);
                }
            }
        }

        public static byte[] ReadBytesWithRetry(string path, int attempts = 8)
        {
            int delay = 50;
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    return File.ReadAllBytes(path);
                }
                catch
                {
                    if (i >= attempts) throw;
                    Thread.Sleep(delay);
                    delay = Math.Min(2000, delay * 2);
                }
            }
            // Reached only when attempts is below 1, since every other path returns or throws
            // inside the loop.
            return null;
        }
    }
}
