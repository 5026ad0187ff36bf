/*
 * Checks that ParseGames gives a game without an edizione member an empty Edizione, instead of the
 * value carried by the game after it in the array.
 */
using GarsaZo.Core.Catalog;
using Xunit;

namespace GarsaZo.Tests.Catalog
{
    public class CatalogGamesParserTests
    {
        [Fact]
        public void AGameWithoutEditionDoesNotTakeTheNextGamesEdition()
        {
            CatalogGameSummary[] games = CatalogGamesParser.ParseGames(
                "{\"giochi\": [{\"id\": \"a\", \"nome\": \"Primo\"}, {\"id\": \"b\", \"nome\": \"Secondo\", \"edizione\": \"Deluxe\"}]}");

            Assert.Equal("", games[0].Edizione);
            Assert.Equal("Deluxe", games[1].Edizione);
        }
    }
}
