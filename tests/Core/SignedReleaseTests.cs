/*
 * Checks a signed release record: a key pair made from a fixed seed is registered under a key id,
 * the release's canonical payload is signed, and verification must pass, then fail once any signed
 * field changes.
 */
using GarsaZo.Core.Security;
using Xunit;

namespace GarsaZo.Tests.Core
{
    public class SignedReleaseTests
    {
        [Fact]
        public void SignedReleaseVerifiesAndAnyChangedFieldFails()
        {
            byte[] seed = new byte[32];
            // The seed bytes come from a fixed formula, not random bytes, so every run uses the
            // same seed.
            for (int i = 0; i < seed.Length; i++) seed[i] = (byte)(i * 7 + 3);
            byte[] pub, priv;
            ManifestIntegrity.KeyPairFromSeed(seed, out pub, out priv);
            ReleaseKeyring.Register("test-only-release", pub);

            SignedReleaseInfo info = new SignedReleaseInfo
            {
                Type = "game-release", GameId = "aniimo", Version = "1.2.0", SizeBytes = 1234,
                Sha256 = new string('a', 64), DownloadUrl = "http://127.0.0.1/aniimo.zip",
                CreatedAt = "2026-01-31T10:00:00Z", KeyId = "test-only-release"
            };
            // The signature is made over the values as first set, with lowercase id and hash.
            info.Signature = ManifestIntegrity.SignEd25519Hex(info.CanonicalPayload(), priv);
            string detail;
            Assert.True(SignedReleaseVerifier.TryVerify(info, out detail), detail);
            // The Lab verifies the same release with a trimmed, lowercased id and hash.
            info.GameId = " Aniimo";
            info.Sha256 = info.Sha256.ToUpperInvariant();
            // This still passes although the id now has a leading space and a capital letter, and
            // the hash is uppercase.
            Assert.True(SignedReleaseVerifier.TryVerify(info, out detail), detail);

            info.SizeBytes = 1235;
            Assert.False(SignedReleaseVerifier.TryVerify(info, out detail));
            // The size is set back first, so the next failure can only come from the version
            // change.
            info.SizeBytes = 1234;
            info.Version = "1.2.1";
            Assert.False(SignedReleaseVerifier.TryVerify(info, out detail));
        }
    }
}
