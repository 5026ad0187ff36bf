/*
 * Treats an install root as official only when the native-ui.on marker sits in the root and
 * risorse\integrity.json exists. Also exposes the development switch that other security checks
 * consult to relax themselves.
 */
using System;
using System.IO;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// Install ufficiale = marker native-ui.on + integrity.json.
    /// </summary>
    public static class SealedInstall
    {
        public const string MarkerNativeUi = "native-ui.on";
        public const string IntegrityRel = PackageIntegrity.RelativePath;

        /// <summary>ITAPATCH_SECURITY_LOOSE=1 — solo sviluppo.</summary>
        public static bool SecurityLoose
        {
            get
            {
                // Only "1", or "true" or "on" in any case, turns the switch on; an unset or other
                // value leaves it off.
                var v = Environment.GetEnvironmentVariable("ITAPATCH_SECURITY_LOOSE");
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(v, "on", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsSealed(string installRoot)
        {
            // Only the existence of the two files is tested; the manifest's content and signature
            // are not read here.
            if (string.IsNullOrEmpty(installRoot) || !Directory.Exists(installRoot)) return false;
            if (!File.Exists(Path.Combine(installRoot, MarkerNativeUi))) return false;
            return File.Exists(Path.Combine(installRoot, "risorse", "integrity.json"));
        }
    }
}
