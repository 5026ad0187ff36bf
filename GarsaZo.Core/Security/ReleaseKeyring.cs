/*
 * Keeps the Ed25519 public keys, indexed by key id, that release and package signatures are
 * checked against. It is seeded on type initialisation with two built-in 32-byte keys, and
 * Register can add more. Lookups ignore key-id case and return copies, so a caller changing the
 * returned array does not change the stored key. HexCodec supplies the hex conversions used here
 * and by the signing code.
 */
using System;
using System.Collections.Generic;
using GarsaZo.Core.Security;

namespace GarsaZo.Core.Security
{
    /// <summary>
    /// Chiavi pubbliche firmatario release (hex 32 byte).
    /// </summary>
    public static class ReleaseKeyring
    {
        public const string DevKeyId = "ita-dev-2026-09";
        public const string ProdKeyId = "ita-prod-2026-09";
        public const string DevPublicKeyHex = "f1621fcb3f62bcf7a1405891363aa019a1ea03f43307974a8ccf59d282b8ebbe";
        public const string ProdPublicKeyHex = "16c3421f6ba880eadc881a865fb923b14333738ae805bf99f414ed2415c16027";

        /// <summary>
        /// Ignores key-id case; registering an id that already exists replaces its key.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both built-in keys are in place before any member runs, so TryGetPublicKey needs no
        /// setup call.
        /// </summary>
        static ReleaseKeyring()
        {
            Register(DevKeyId, HexToBytes(DevPublicKeyHex));
            Register(ProdKeyId, HexToBytes(ProdPublicKeyHex));
        }

        public static void Register(string keyId, byte[] publicKey32)
        {
            // Throws on an empty id or a key not exactly the public-key size. A clone is stored,
            // so later changes to the caller's array do not reach the keyring.
            if (string.IsNullOrEmpty(keyId) || publicKey32 == null || publicKey32.Length != Ed25519Algo.Ed25519.PublicKeySizeInBytes)
                throw new ArgumentException("keyId/publicKey");
            Keys[keyId] = (byte[])publicKey32.Clone();
        }

        public static bool TryGetPublicKey(string keyId, out byte[] publicKey)
        {
            publicKey = null;
            // Empty or unknown ids give false with publicKey null; on success a fresh copy is
            // returned.
            if (string.IsNullOrEmpty(keyId)) return false;
            byte[] k;
            if (!Keys.TryGetValue(keyId, out k) || k == null || k.Length != Ed25519Algo.Ed25519.PublicKeySizeInBytes) return false;
            publicKey = (byte[])k.Clone();
            return true;
        }

        public static byte[] HexToBytes(string hex)
        {
            return HexCodec.HexToBytes(hex);
        }

        public static string BytesToHex(byte[] data)
        {
            return HexCodec.BytesToHex(data);
        }
    }

    public static class HexCodec
    {
        /// <summary>
        /// Removes outer whitespace, inner spaces and dashes, so "AB-CD" and "ab cd" both give
        /// {0xAB, 0xCD}. Empty input or an odd remaining length throws, and a non-hex pair throws
        /// from Convert.ToByte.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex)) throw new ArgumentException("hex");
            hex = hex.Trim().Replace(" ", "").Replace("-", "");
            if (hex.Length % 2 != 0) throw new ArgumentException("hex length");
            var data = new byte[hex.Length / 2];
            for (var i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }

        /// <summary>
        /// Null gives "". Each byte becomes two lowercase characters, high nibble first, e.g. 0x3F
        /// gives "3f".
        /// </summary>
        public static string BytesToHex(byte[] data)
        {
            if (data == null) return "";
            var chars = new char[data.Length * 2];
            for (var i = 0; i < data.Length; i++)
            {
                var v = data[i];
                chars[i * 2] = GetHexNibble(v >> 4);
                chars[i * 2 + 1] = GetHexNibble(v & 0x0F);
            }
            return new string(chars);
        }

        private static char GetHexNibble(int v)
        {
            // letterBase is 'a' minus 10, so values 10 to 15 map onto 'a' to 'f'; e.g. 12 gives
            // 'c'.
            const int letterBase = 'a' - 10;
            return (char)(v < 10 ? '0' + v : letterBase + v);
        }
    }
}
