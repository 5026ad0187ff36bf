/*
 * Signs and checks byte payloads in two ways: a keyed HMAC-SHA256 given as lowercase hex, or
 * Ed25519 through the Ed25519Algo.Ed25519 helpers. It also hashes text to a lowercase SHA-256 hex
 * string. The verify methods return false on missing or malformed signatures and keys instead of
 * throwing, except that HMAC verification still throws on a bad key. The sign methods throw on a
 * bad key. PackageIntegrity and SignedReleaseVerifier build their canonical payloads themselves
 * and hand them to VerifyEd25519 and SignEd25519.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Security
{
    public static class ManifestIntegrity
    {
        public const string AlgorithmHmacSha256 = "hmac-sha256-dev";
        public const string AlgorithmEd25519 = "ed25519";

        /// <summary>
        /// BitConverter gives "AB-CD-..." text, so the dashes are removed and the rest lowercased,
        /// which gives 64 hex characters for the 32-byte MAC. A null payload is signed as zero
        /// bytes.
        /// </summary>
        public static string SignHmacSha256Hex(byte[] payload, byte[] key)
        {
            if (payload == null) payload = new byte[0];
            if (key == null || key.Length == 0) throw new ArgumentException("key");
            using (var h = new HMACSHA256(key))
            {
                return BitConverter.ToString(h.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Recomputes the MAC and compares it ignoring case and surrounding whitespace, so " 3F..."
        /// still matches "3f...". A null or empty key makes the signing step throw rather than
        /// return false.
        /// </summary>
        public static bool VerifyHmacSha256Hex(byte[] payload, byte[] key, string signatureHex)
        {
            if (string.IsNullOrEmpty(signatureHex)) return false;
            var expected = SignHmacSha256Hex(payload, key);
            return string.Equals(expected, signatureHex.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool VerifyFileHmac(string filePath, byte[] key, string signatureHex)
        {
            if (!File.Exists(filePath)) return false;
            return VerifyHmacSha256Hex(File.ReadAllBytes(filePath), key, signatureHex);
        }

        /// <summary>Verifica firma Ed25519 (64 byte) su payload canonico UTF-8.</summary>
        public static bool VerifyEd25519(byte[] payload, byte[] publicKey, byte[] signature)
        {
            if (payload == null) payload = new byte[0];
            // Keys or signatures of the wrong length are rejected before the algorithm runs. Any
            // exception raised inside Verify is also turned into false.
            if (publicKey == null || publicKey.Length != Ed25519Algo.Ed25519.PublicKeySizeInBytes) return false;
            if (signature == null || signature.Length != Ed25519Algo.Ed25519.SignatureSizeInBytes) return false;
            try
            {
                return Ed25519Algo.Ed25519.Verify(signature, payload, publicKey);
            }
            catch
            {
                return false;
            }
        }

        public static byte[] SignEd25519(byte[] payload, byte[] expandedPrivateKey64)
        {
            if (payload == null) payload = new byte[0];
            // Expects the 64-byte expanded private key produced by KeyPairFromSeed, not the
            // 32-byte seed; any other length throws.
            if (expandedPrivateKey64 == null || expandedPrivateKey64.Length != Ed25519Algo.Ed25519.ExpandedPrivateKeySizeInBytes)
                throw new ArgumentException("expandedPrivateKey64");
            return Ed25519Algo.Ed25519.Sign(payload, expandedPrivateKey64);
        }

        public static string SignEd25519Hex(byte[] payload, byte[] expandedPrivateKey64)
        {
            return HexCodec.BytesToHex(SignEd25519(payload, expandedPrivateKey64));
        }

        public static void KeyPairFromSeed(byte[] seed32, out byte[] publicKey, out byte[] expandedPrivateKey)
        {
            Ed25519Algo.Ed25519.KeyPairFromSeed(out publicKey, out expandedPrivateKey, seed32);
        }

        public static string CanonicalUtf8Hex(string text)
        {
            // A null text is hashed as an empty string; the hex formatting is the same as in
            // SignHmacSha256Hex.
            var b = Encoding.UTF8.GetBytes(text ?? "");
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }
}
