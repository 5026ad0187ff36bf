/*
 * Wraps the BouncyCastle RFC 8032 routines with size checks and array handling. Verify returns
 * false for a signature or public key of the wrong length instead of throwing. Sign and
 * KeyPairFromSeed throw ArgumentException on a key or seed of the wrong length. A null message is
 * treated as empty in both Verify and Sign.
 */
using System;
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace Ed25519Algo
{
    /// <summary>
    /// Standard RFC 8032 Ed25519, the math from BouncyCastle. The expanded private key is the
    /// 32-byte seed followed by the 32-byte public key.
    /// </summary>
    public static class Ed25519
    {
        public const int PublicKeySizeInBytes = 32;
        public const int SignatureSizeInBytes = 64;
        public const int PrivateKeySeedSizeInBytes = 32;
        public const int ExpandedPrivateKeySizeInBytes = 64;

        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            if (signature == null || signature.Length != SignatureSizeInBytes) return false;
            if (publicKey == null || publicKey.Length != PublicKeySizeInBytes) return false;
            if (message == null) message = new byte[0];
            return Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }

        public static byte[] Sign(byte[] message, byte[] expandedPrivateKey)
        {
            if (expandedPrivateKey == null || expandedPrivateKey.Length != ExpandedPrivateKeySizeInBytes)
                throw new ArgumentException("expandedPrivateKey");
            if (message == null) message = new byte[0];
            byte[] sig = new byte[SignatureSizeInBytes];
            // The seed is read from offset 0 and the public key from offset 32 of the same array,
            // so the second half must be the key KeyPairFromSeed produced for that seed.
            Rfc8032.Ed25519.Sign(expandedPrivateKey, 0, expandedPrivateKey, PrivateKeySeedSizeInBytes,
                message, 0, message.Length, sig, 0);
            return sig;
        }

        public static void KeyPairFromSeed(out byte[] publicKey, out byte[] expandedPrivateKey, byte[] privateKeySeed)
        {
            if (privateKeySeed == null || privateKeySeed.Length != PrivateKeySeedSizeInBytes)
                throw new ArgumentException("privateKeySeed");
            publicKey = new byte[PublicKeySizeInBytes];
            Rfc8032.Ed25519.GeneratePublicKey(privateKeySeed, 0, publicKey, 0);
            // The expanded key is assembled as seed then public key, the layout Sign reads.
            expandedPrivateKey = new byte[ExpandedPrivateKeySizeInBytes];
            Buffer.BlockCopy(privateKeySeed, 0, expandedPrivateKey, 0, PrivateKeySeedSizeInBytes);
            Buffer.BlockCopy(publicKey, 0, expandedPrivateKey, PrivateKeySeedSizeInBytes, PublicKeySizeInBytes);
        }
    }
}
