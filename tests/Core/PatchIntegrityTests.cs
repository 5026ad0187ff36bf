/*
 * Checks that the patch integrity count compares each installed file's recorded fingerprint with
 * the file as it is now on disk. The test writes a file to its own temporary folder, records that
 * file's hash, size and time as installed, and then rewrites it.
 */
using System.IO;
using GarsaZo.Core.Patching;
using GarsaZo.Core.Security;
using Xunit;

namespace GarsaZo.Tests.Core
{
    public class PatchIntegrityTests
    {
        [Fact]
        public void InstalledFileChangedOnDiskCountsAsAltered()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gz-integrity-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "testi.txt");
            File.WriteAllText(file, "ciao");
            FileFingerprintInfo fp = FileFingerprint.Compute(file);
            InstallState inst = new InstallState
            {
                File = new[] { new PatchFileRecord { Percorso = file, Sha256 = fp.Sha256, Dimensione = fp.Dimensione, Modificato = fp.Modificato } }
            };
            // Right after recording, the file matches its record, so nothing counts as altered.
            Assert.Equal(0, PatchIntegrity.Count(inst).Alterati);

            // The new content is the same length as the old, so the size alone would not show the
            // change.
            File.WriteAllText(file, "hola");
            IntegrityCounts c = PatchIntegrity.Count(inst);
            Assert.Equal(1, c.Alterati);
            // The file still exists, so it counts as altered and not as missing.
            Assert.Equal(0, c.Mancanti);
            Directory.Delete(dir, true);
        }
    }
}
