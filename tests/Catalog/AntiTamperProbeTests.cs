/*
 * Signs an integrity list for a temporary folder marked as a sealed install. It checks that
 * AntiTamperProbe.RequireValid accepts that folder, then refuses it with the probe's user message
 * once a listed file changes. A folder without the marker is not checked at all, by either probe.
 */
using System;
using System.IO;
using GarsaZo.Core.Security;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class AntiTamperProbeTests
    {
        [Fact]
        public void SealedFolderWithAFileChangedAfterSigningIsRefused()
        {
            byte[] pub, priv;
            ManifestIntegrity.KeyPairFromSeed(new byte[32], out pub, out priv);
            // Sign below uses this same id, which pairs the signature with this public key.
            ReleaseKeyring.Register("test-antitamper", pub);
            string dir = TestDirs.New();
            File.WriteAllText(Path.Combine(dir, SealedInstall.MarkerNativeUi), "");
            File.WriteAllText(Path.Combine(dir, "garsazo.core.dll"), "originale");
            PackageIntegrityDocument list = PackageIntegrity.BuildFromDirectory(dir, new[] { "garsazo.core.dll" });
            PackageIntegrity.Sign(list, "test-antitamper", priv);
            PackageIntegrity.WriteFile(dir, list);
            Assert.True(SealedInstall.IsSealed(dir));
            AntiTamperProbe.RequireValid(dir);

            // The list was signed before this write, so it no longer matches the file.
            File.WriteAllText(Path.Combine(dir, "garsazo.core.dll"), "modificato");
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => AntiTamperProbe.RequireValid(dir));
            Assert.StartsWith(AntiTamperProbe.UserMessage, ex.Message);
        }

        [Fact]
        public void UnsealedDevelopmentFolderIsNotChecked()
        {
            string dir = TestDirs.New();
            File.WriteAllText(Path.Combine(dir, "GarsaZo.App.exe"), "non firmato");
            AntiTamperProbe.RequireValid(dir);
            AuthenticodeProbe.RequirePackageBinaries(dir);
        }
    }
}
