using System;
using GarsaZo.Core.Catalog;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class CatalogVisibilityTests
    {
        [Fact]
        public void HiddenGameIsShownToAdminsOnly()
        {
            CatalogDocument doc = CatalogDocumentLoader.Parse(
                "{\"giochi\":[{\"id\":\"a\"},{\"id\":\"nascosto\",\"pubblico\":false},{\"id\":\"c\",\"pubblico\":true}]}");
            Assert.Equal(new[] { "a", "c" }, Array.ConvertAll(CatalogVisibility.FilterForUser(doc.Giochi, false), g => g.Id));
            Assert.Equal(new[] { "a", "nascosto", "c" }, Array.ConvertAll(CatalogVisibility.FilterForUser(doc.Giochi, true), g => g.Id));
        }
    }
}
