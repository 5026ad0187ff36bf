/*
 * Checks that CatalogSignatureEnricher.EnrichMissing copies keyId and signature from a bundled
 * catalog into an unsigned one only where the release matches. The launcher and the it language at
 * 1.2 receive them, while the en language, moved to 1.3, stays unsigned. A null document is
 * accepted without throwing.
 */
using GarsaZo.Core.Catalog;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class CatalogSignatureEnricherTests
    {
        /// <summary>
        /// These fields are shared by every release on both sides, so only versione tells the
        /// entries apart.
        /// </summary>
        private const string Release =
            "\"sizeBytes\":10,\"sha256\":\"ab12\",\"url\":\"https://cdn.example/p.zip\",\"createdAt\":\"2026-01-01\"";
        private const string Signed = ",\"keyId\":\"k1\",\"signature\":\"firma\"";

        [Fact]
        public void SignatureIsFilledOnlyForTheSameRelease()
        {
            CatalogDocument bundled = CatalogDocumentLoader.Parse("{\"launcher\":{\"versione\":\"2.0\"," + Release + Signed + "},"
                + "\"giochi\":[{\"id\":\"g\",\"lingue\":[{\"codice\":\"it\",\"versione\":\"1.2\"," + Release + Signed + "},"
                + "{\"codice\":\"en\",\"versione\":\"1.2\"," + Release + Signed + "}]}]}");
            CatalogDocument doc = CatalogDocumentLoader.Parse("{\"launcher\":{\"versione\":\"2.0\"," + Release + "},"
                + "\"giochi\":[{\"id\":\"g\",\"lingue\":[{\"codice\":\"it\",\"versione\":\"1.2\"," + Release + "},"
                + "{\"codice\":\"en\",\"versione\":\"1.3\"," + Release + "}]}]}");
            CatalogSignatureEnricher.EnrichMissing(null, bundled);
            CatalogSignatureEnricher.EnrichMissing(doc, bundled);
            Assert.Equal("k1", doc.Giochi[0].Lingue[0].KeyId);
            Assert.Equal("firma", doc.Giochi[0].Lingue[0].Signature);
            Assert.Null(doc.Giochi[0].Lingue[1].Signature);
            Assert.Equal("firma", doc.LauncherSignature);
        }
    }
}
