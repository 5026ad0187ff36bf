/*
 * Checks the Ed25519 signature on a release manifest. SignedReleaseInfo rebuilds the canonical
 * bytes from its fields through CanonicalManifest. TryVerify resolves the key id in
 * ReleaseKeyring, decodes the signature and calls ManifestIntegrity.VerifyEd25519.
 * RequireValidIfSigned turns failures into exceptions carrying the Italian user messages and
 * bracketed codes. Whether an unsigned manifest is refused is decided by
 * ITAPATCH_REQUIRE_SIGNATURES or, when that is not a recognised value, by whether a download URL
 * is present.
 */
using System;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// CanonicalPayload covers only the fields from Type to CreatedAt; KeyId and Signature describe
    /// the signature itself. Changing any covered field after signing makes verification fail.
    /// </summary>
    public sealed class SignedReleaseInfo
    {
        public string Type { get; set; }
        public string GameId { get; set; }
        public string Version { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public string DownloadUrl { get; set; }
        public string CreatedAt { get; set; }
        public string KeyId { get; set; }
        /// <summary>Base64url 64 byte o hex 128 char.</summary>
        public string Signature { get; set; }

        public bool HasSignatureFields
        {
            get
            {
                // Both must be non-blank; a key id without a signature, or the reverse, counts as
                // unsigned.
                return !string.IsNullOrWhiteSpace(KeyId) && !string.IsNullOrWhiteSpace(Signature);
            }
        }

        public byte[] CanonicalPayload()
        {
            return CanonicalManifest.ToUtf8Bytes(Type, GameId, Version, SizeBytes, Sha256, DownloadUrl, CreatedAt);
        }
    }

    /// <summary>
    /// Verifica firma Ed25519 su manifest pubblicato dall'Hub (formato CanonicalManifest).
    /// Chiave pubblica built-in in ReleaseKeyring.
    /// </summary>
    public static class SignedReleaseVerifier
    {
        public const string SecurityCodeInvalid = "SECURITY_MANIFEST_SIGNATURE_INVALID";
        public const string SecurityCodeUnsigned = "SECURITY_MANIFEST_UNSIGNED";
        public const string UserMessage =
            "Non e' stato possibile verificare l'autenticita' dell'aggiornamento. Per sicurezza l'installazione e' stata annullata.";
        public const string UserMessageUnsigned =
            "Manca la firma di autenticita' del pacchetto. Per sicurezza l'installazione e' stata annullata.";

        /// <summary>
        /// A recognised on or off value of the variable decides outright; other values fall
        /// through. The fallback requires a signature only when DownloadUrl is non-blank. For
        /// example, with the variable unset and a URL present the result is true; with "0" it is
        /// false even with a URL.
        /// </summary>
        public static bool MustRequireSignature(SignedReleaseInfo info)
        {
            var env = Environment.GetEnvironmentVariable("ITAPATCH_REQUIRE_SIGNATURES");
            if (!string.IsNullOrEmpty(env))
            {
                if (env == "0" || env.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                    env.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
                if (env == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    env.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return info != null && !string.IsNullOrWhiteSpace(info.DownloadUrl);
        }

        public static bool RequireSignatures
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("ITAPATCH_REQUIRE_SIGNATURES");
                if (string.IsNullOrEmpty(env)) return false;
                // Unlike MustRequireSignature, this ignores the manifest and gives false when the
                // variable is unset or unrecognised.
                return env == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       env.Equals("on", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void RequireValidIfSigned(SignedReleaseInfo info)
        {
            // Null info returns quietly. An unsigned manifest throws only when
            // MustRequireSignature says so. A signed one must always verify, whatever the
            // environment variable says.
            if (info == null) return;
            if (!info.HasSignatureFields)
            {
                if (MustRequireSignature(info)) throw new InvalidOperationException(
                    UserMessageUnsigned + " [" + SecurityCodeUnsigned + "]");
                return;
            }
            string detail;
            if (!TryVerify(info, out detail))
                throw new InvalidOperationException(UserMessage + " [" + SecurityCodeInvalid + (detail != null ? ":" + detail : "") + "]");
        }

        public static bool TryVerify(SignedReleaseInfo info, out string failDetail)
        {
            // Fails at the first failing step with one of these codes: "unsigned",
            // "unknown_keyId", "bad_signature_encoding", "bad_signature_length", "verify_failed".
            // failDetail stays null on success.
            failDetail = null;
            if (info == null || !info.HasSignatureFields)
            {
                failDetail = "unsigned";
                return false;
            }

            byte[] pub;
            if (!ReleaseKeyring.TryGetPublicKey(info.KeyId, out pub))
            {
                failDetail = "unknown_keyId";
                return false;
            }

            byte[] sig;
            try
            {
                sig = ParseSignature(info.Signature);
            }
            catch
            {
                failDetail = "bad_signature_encoding";
                return false;
            }

            // A 64-character hex string decodes to 32 bytes and is rejected here, as is any base64
            // that does not decode to 64 bytes.
            if (sig.Length != Ed25519Algo.Ed25519.SignatureSizeInBytes)
            {
                failDetail = "bad_signature_length";
                return false;
            }

            var payload = info.CanonicalPayload();
            if (!ManifestIntegrity.VerifyEd25519(payload, pub, sig))
            {
                failDetail = "verify_failed";
                return false;
            }
            return true;
        }

        /// <summary>Accetta hex64/hex128 o base64 / base64url.</summary>
        public static byte[] ParseSignature(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature)) throw new ArgumentException("signature");
            var s = signature.Trim();
            // Any '-' or '_' means base64url. Standard base64 never contains either character, so
            // it continues to the checks below.
            if (s.IndexOf('-') >= 0 || s.IndexOf('_') >= 0)
                return Base64UrlDecode(s);

            if (IsHex(s))
            {
                // Hex is chosen only at 64 or 128 characters; an all-hex string of another length
                // is tried as base64.
                if (s.Length == 128 || s.Length == 64)
                    return HexCodec.HexToBytes(s);
            }

            try
            {
                return Convert.FromBase64String(s);
            }
            catch
            {
                // Unpadded base64url that happens to have no '-' or '_' fails standard decoding
                // and is retried here with padding restored.
                return Base64UrlDecode(s);
            }
        }

        private static bool IsHex(string s)
        {
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        private static byte[] Base64UrlDecode(string s)
        {
            // Maps the URL alphabet back to standard base64 and restores padding. A length
            // remainder of 2 gets "==" and 3 gets "=", e.g. 86 characters become 88. A remainder
            // of 1 is left as is, so FromBase64String throws.
            var b64 = s.Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            return Convert.FromBase64String(b64);
        }
    }
}
