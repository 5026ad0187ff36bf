/*
 * Checks that parsing a catalog trims each release note and drops notes that are empty or only
 * spaces.
 */
using GarsaZo.Core.Catalog;
using Xunit;

namespace GarsaZo.Tests.Core
{
    public class CatalogNotesTests
    {
        [Fact]
        public void BlankReleaseNotesAreDropped()
        {
            // Of the three notes, only the first survives, and it keeps its inner space but loses
            // the space at each end.
            CatalogDocument doc = CatalogDocumentLoader.Parse(
                "{\"giochi\":[{\"id\":\"aniimo\",\"lingue\":[{\"codice\":\"IT\",\"modifiche\":[\"  Menu tradotti \",\"\",\"   \"]}]}]}");
            Assert.Equal(new[] { "Menu tradotti" }, doc.Giochi[0].Lingue[0].Modifiche);
        }
    }
}
