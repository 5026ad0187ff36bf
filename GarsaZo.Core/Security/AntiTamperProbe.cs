using System;
using System.IO;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// Controllo all'avvio: su un install sigillato la lista integrity.json deve essere firmata e
    /// ogni file elencato deve avere ancora lo SHA-256 registrato.
    /// </summary>
    public static class AntiTamperProbe
    {
        public const string SecurityCodeTampered = "SECURITY_PACKAGE_TAMPERED";
        public const string UserMessage =
            "I file del launcher risultano modificati o danneggiati. Per sicurezza l'avvio e' stato bloccato: reinstalla il launcher.";

        /// <summary>
        /// A folder that is not sealed (development build) is not checked. SecurityLoose does not
        /// turn the check off. A failure throws with the detail appended: "unreadable", a
        /// PackageIntegrity.VerifySignature detail, "missing:&lt;path&gt;" or "changed:&lt;path&gt;".
        /// </summary>
        public static void RequireValid(string packageDir)
        {
            if (!SealedInstall.IsSealed(packageDir)) return;
            PackageIntegrityDocument doc;
            try
            {
                doc = PackageIntegrity.ReadFile(packageDir);
            }
            catch
            {
                doc = null;
            }
            if (doc == null) throw Fail("unreadable");
            string detail;
            if (!PackageIntegrity.VerifySignature(doc, out detail)) throw Fail(detail);
            foreach (PackageIntegrityEntry f in doc.Files)
            {
                // Entries without a path or hash are not part of the signed list.
                if (f == null || string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Sha256)) continue;
                string full = Path.Combine(packageDir, f.Path);
                if (!File.Exists(full)) throw Fail("missing:" + f.Path);
                if (!ReleaseIntegrity.VerifySha256File(full, f.Sha256)) throw Fail("changed:" + f.Path);
            }
        }

        private static InvalidOperationException Fail(string detail)
        {
            return new InvalidOperationException(UserMessage + " [" + SecurityCodeTampered + ":" + detail + "]");
        }
    }
}
