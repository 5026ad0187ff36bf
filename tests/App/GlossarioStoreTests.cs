/*
 * Checks that the glossary CSV embedded in the app assembly parses into entries that all carry
 * both terms.
 */
using System.Collections.Generic;
using GarsaZo.App;
using Xunit;

namespace GarsaZo.Tests.App
{
    public class GlossarioStoreTests
    {
        [Fact]
        public void EmbeddedGlossaryReadsFromTheAppAssembly()
        {
            // The built-in file GlossarioUiActions.LoadForGame falls back to, through its two calls.
            List<GlossarioVoce> voci = GlossarioStore.Parse(GlossarioStore.ReadCsv("aniimo.csv"));
            Assert.NotEmpty(voci);
            // A header line read as data would put the column name into the first entry.
            Assert.NotEqual("italiano", voci[0].italiano);
            Assert.All(voci, v => Assert.False(string.IsNullOrEmpty(v.italiano) || string.IsNullOrEmpty(v.inglese)));
        }
    }
}
