/*
 * Copies a key id and signature from the bundled catalog into a catalog document that lacks them.
 * The launcher entry is handled first, then each language of each game. Games are paired by Id and
 * languages by Codice, both by exact ordinal comparison, and the first match in the bundled arrays
 * wins. The document is changed in place.
 */
using System;

namespace GarsaZo.Core.Catalog
{
    /// <summary>
    /// Fills missing release signatures from the bundled catalog. A signature is copied only when
    /// every signed field agrees, so it still verifies and never lands on a different release.
    /// </summary>
    public static class CatalogSignatureEnricher
    {
        public static void EnrichMissing(CatalogDocument doc, CatalogDocument bundled)
        {
            // If either document is missing there is nothing to compare, so nothing changes.
            if (doc == null || bundled == null)
            {
                return;
            }
            // The launcher entry is handled on its own and before the games, so it is filled even
            // when either game list is null.
            if (!IsSigned(doc.LauncherKeyId, doc.LauncherSignature)
                && IsSigned(bundled.LauncherKeyId, bundled.LauncherSignature)
                && SameRelease(doc.LauncherVersione, doc.LauncherSizeBytes, doc.LauncherSha256, doc.LauncherUrl, doc.LauncherCreatedAt,
                    bundled.LauncherVersione, bundled.LauncherSizeBytes, bundled.LauncherSha256, bundled.LauncherUrl, bundled.LauncherCreatedAt))
            {
                doc.LauncherKeyId = bundled.LauncherKeyId;
                doc.LauncherSignature = bundled.LauncherSignature;
            }
            if (doc.Giochi == null || bundled.Giochi == null)
            {
                return;
            }
            foreach (CatalogGame g in doc.Giochi)
            {
                if (g == null || g.Lingue == null)
                {
                    continue;
                }
                CatalogGame bg = FindGame(bundled.Giochi, g.Id);
                if (bg == null || bg.Lingue == null)
                {
                    continue;
                }
                foreach (CatalogLingua l in g.Lingue)
                {
                    // An entry that already has a key id and a signature keeps them, even if the
                    // bundled pair differs.
                    if (l == null || IsSigned(l.KeyId, l.Signature))
                    {
                        continue;
                    }
                    CatalogLingua bl = FindLingua(bg.Lingue, l.Codice);
                    if (bl != null && IsSigned(bl.KeyId, bl.Signature)
                        && SameRelease(l.Versione, l.SizeBytes, l.Sha256, l.Url, l.CreatedAt,
                            bl.Versione, bl.SizeBytes, bl.Sha256, bl.Url, bl.CreatedAt))
                    {
                        l.KeyId = bl.KeyId;
                        l.Signature = bl.Signature;
                    }
                }
            }
        }

        private static bool IsSigned(string keyId, string signature)
        {
            // Both parts must be non-blank. A key id without a signature counts as unsigned, so
            // such an entry receives the whole bundled pair; for example, KeyId "k" with Signature
            // " " is replaced.
            return !string.IsNullOrWhiteSpace(keyId) && !string.IsNullOrWhiteSpace(signature);
        }

        /// <summary>
        /// Values compared exactly, null the same as "": at least as strict as CanonicalManifest,
        /// which trims them and lowercases the hash, so a copied signature still verifies.
        /// </summary>
        private static bool SameRelease(string version, long size, string sha256, string url, string createdAt,
            string version2, long size2, string sha2562, string url2, string createdAt2)
        {
            // The comparison is ordinal and case-sensitive: hashes "AB" and "ab" do not match
            // here, so no signature is copied. Sizes must be equal as plain numbers.
            return size == size2
                && string.Equals(version ?? "", version2 ?? "", StringComparison.Ordinal)
                && string.Equals(sha256 ?? "", sha2562 ?? "", StringComparison.Ordinal)
                && string.Equals(url ?? "", url2 ?? "", StringComparison.Ordinal)
                && string.Equals(createdAt ?? "", createdAt2 ?? "", StringComparison.Ordinal);
        }

        private static CatalogGame FindGame(CatalogGame[] games, string id)
        {
            foreach (CatalogGame g in games)
            {
                // string.Equals treats two nulls as equal, so a null Id pairs only with a bundled
                // game whose Id is also null.
                if (g != null && string.Equals(g.Id, id, StringComparison.Ordinal))
                {
                    return g;
                }
            }
            return null;
        }

        private static CatalogLingua FindLingua(CatalogLingua[] lingue, string codice)
        {
            foreach (CatalogLingua l in lingue)
            {
                if (l != null && string.Equals(l.Codice, codice, StringComparison.Ordinal))
                {
                    return l;
                }
            }
            return null;
        }
    }
}
