/*
 * Checks at start-up, through WinVerifyTrust in wintrust.dll, that the launcher's own binaries
 * carry a valid Authenticode signature. RequirePackageBinaries walks
 * PackageIntegrity.DefaultTracked relative to the package folder and calls VerifyFile for each
 * file present. The first nonzero result stops the walk with an exception whose message ends in a
 * bracketed code. VerifyFile marshals the file info into unmanaged memory, runs a verify call and
 * then a close call on the same data, and frees the memory in every case.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// Controllo all'avvio: firma Authenticode dei binari del pacchetto (WinVerifyTrust).
    /// </summary>
    public static class AuthenticodeProbe
    {
        /// <summary>
        /// These codes go inside square brackets after the user message, so the two failures differ
        /// in the message text.
        /// </summary>
        public const string SecurityCodeInvalid = "SECURITY_AUTHENTICODE_INVALID";
        public const string SecurityCodeUnavailable = "SECURITY_AUTHENTICODE_UNAVAILABLE";
        public const string UserMessage =
            "La firma digitale dei file del launcher non e' valida. Per sicurezza l'avvio e' stato bloccato: reinstalla il launcher.";
        public const string UserMessageUnavailable =
            "La verifica della firma digitale dei file del launcher non e' disponibile su questa piattaforma.";

        /// <summary>
        /// A folder that is not sealed (development build) is not checked. On a sealed install
        /// every file of PackageIntegrity.DefaultTracked that exists must carry a valid Authenticode
        /// signature; a failure throws with the file and the WinVerifyTrust code appended. Outside
        /// Windows the check cannot run, and a sealed install is refused with UserMessageUnavailable.
        /// </summary>
        public static void RequirePackageBinaries(string packageDir)
        {
            // The sealed check comes first, so an unsealed folder passes even where WinVerifyTrust
            // does not exist.
            if (!SealedInstall.IsSealed(packageDir)) return;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new PlatformNotSupportedException(UserMessageUnavailable + " [" + SecurityCodeUnavailable + "]");
            foreach (string rel in PackageIntegrity.DefaultTracked)
            {
                string full = Path.Combine(packageDir, rel);
                // A tracked file that is missing is skipped, not treated as a failure.
                if (!File.Exists(full)) continue;
                int rc = VerifyFile(full);
                if (rc != 0)
                    throw new InvalidOperationException(UserMessage + " [" + SecurityCodeInvalid + ":" + rel + ":0x" + rc.ToString("X8") + "]");
            }
        }

        /// <summary>Returns 0 when the file's signature is trusted, otherwise the WinVerifyTrust code.</summary>
        private static int VerifyFile(string path)
        {
            // cbStruct carries the marshaled size of the struct. The handle and subject GUID stay
            // zero, so the file is found by its path.
            WinTrustFileInfo fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
            // WinTrustData refers to the file info by pointer, so the struct is copied into
            // unmanaged memory that stays alive across both calls.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // The last argument is false because the block is fresh and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                // No UI is shown and no revocation check is requested; the union is read as a file
                // entry through pFile.
                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = pFile,
                    dwStateAction = WtdStateActionVerify
                };
                Guid action = WintrustActionGenericVerifyV2;
                // The zero window handle goes with the no-UI choice. rc is kept from this call,
                // and the result of the close call below is ignored.
                int rc = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // The verify call leaves state behind that must be released with a close call.
                data.dwStateAction = WtdStateActionClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return rc;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
                // made. It must run before FreeHGlobal releases the block that holds the pointer
                // to that copy.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout maps the fields one to one onto the native struct, so their order and
        /// types must stay as they are. Fields VerifyFile does not set stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// ExactSpelling stops the runtime from looking for a name with an A or W suffix.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);
    }
}
