using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace GarsaZo.Update
{
    /// <summary>
    /// GarsaZoUpdate &lt;pid&gt; &lt;package.zip&gt; &lt;launcher folder&gt; [launcher arguments]: waits for
    /// the launcher process to end, extracts the package over the launcher folder (files the
    /// package does not carry stay) and starts GarsaZo.App.exe again with the given arguments.
    /// The launcher verified the package before handing over.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int pid;
            if (args.Length < 3 || !int.TryParse(args[0], out pid))
            {
                Console.Error.WriteLine("Uso: GarsaZoUpdate <pid> <pacchetto.zip> <cartella del launcher> [argomenti del launcher]");
                return 2;
            }
            try
            {
                // Polled for up to a minute: Mono's WaitForExit does not wait for a process it did
                // not start.
                for (int i = 0; Running(pid); i++)
                {
                    if (i == 600)
                    {
                        Console.Error.WriteLine("Il launcher e' ancora aperto: aggiornamento annullato.");
                        return 1;
                    }
                    Thread.Sleep(100);
                }
                string dir = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (ZipArchive zip = ZipFile.OpenRead(args[1]))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
                        // As ZipFile.ExtractToDirectory does, nothing is written outside the folder.
                        if (!dest.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                        // Folder entries have an empty name.
                        if (e.Name.Length == 0)
                        {
                            Directory.CreateDirectory(dest);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                    }
                }
                StringBuilder rest = new StringBuilder();
                for (int i = 3; i < args.Length; i++) rest.Append(i > 3 ? " " : "").Append(Quote(args[i]));
                Process.Start(new ProcessStartInfo(Path.Combine(dir, "GarsaZo.App.exe"), rest.ToString())
                {
                    UseShellExecute = false,
                    WorkingDirectory = dir
                });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Aggiornamento non riuscito: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// An id with no process behind it means the launcher has ended.
        /// </summary>
        private static bool Running(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Backslashes before the closing quote are doubled so they stay literal.
        /// </summary>
        private static string Quote(string a)
        {
            return "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"";
        }
    }
}
