/*
 * Runs the built GarsaZoUpdate.exe under mono against a temporary launcher folder and a zip that
 * the test builds, and checks the whole update cycle. The updater must wait for the process given
 * by id to end, copy the zip's entries over the folder, start the packaged GarsaZo.App.exe again
 * and exit with 0. The test needs mono and sleep on the PATH, and it removes its temporary folder
 * even when an assertion fails.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace GarsaZo.Tests.App
{
    public class UpdaterTests
    {
        [Fact]
        public void UpdaterWaitsForTheLauncherThenReplacesItsFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "garsazo-update-" + Path.GetRandomFileName());
            string dir = Path.Combine(root, "launcher");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "dati.txt"), "vecchio");
            // This file is not in the zip, so if it survives, the updater has overlaid the folder
            // rather than emptying it.
            File.WriteAllText(Path.Combine(dir, "tenuto.txt"), "tenuto");
            // The updater is looked for next to the test assembly in the build output.
            string updater = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "GarsaZoUpdate.exe");
            string zip = Path.Combine(root, "pacchetto.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(z.CreateEntry("dati.txt").Open())) w.Write("nuovo");
                // The folder for this entry does not exist yet, so the updater must create
                // subfolders.
                using (StreamWriter w = new StreamWriter(z.CreateEntry("risorse/aggiunto.txt").Open())) w.Write("aggiunto");
                // Started again at the end: a copy of the updater, which just prints its usage.
                z.CreateEntryFromFile(updater, "GarsaZo.App.exe");
            }
            try
            {
                // The launcher's process, still running when the updater starts.
                using (Process launcher = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
                using (Process p = Process.Start(new ProcessStartInfo("mono",
                    "\"" + updater + "\" " + launcher.Id + " \"" + zip + "\" \"" + dir + "\"") { UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Read to the end, so also after the restarted launcher has written and ended.
                    Assert.Contains("Uso: GarsaZoUpdate", p.StandardError.ReadToEnd());
                    Assert.True(p.WaitForExit(60000));
                    Assert.Equal(0, p.ExitCode);
                    // The launcher process has ended, so the updater returned only after the
                    // process it was waiting for had ended.
                    Assert.True(launcher.HasExited);
                }
                Assert.Equal("nuovo", File.ReadAllText(Path.Combine(dir, "dati.txt")));
                Assert.Equal("aggiunto", File.ReadAllText(Path.Combine(dir, "risorse", "aggiunto.txt")));
                Assert.Equal("tenuto", File.ReadAllText(Path.Combine(dir, "tenuto.txt")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
