/*
 * Data holder for an Aniimo slot build: four counters, a UTF-8 map string and a text length.
 */
namespace GarsaZo.Core.Patching
{
    public sealed class AniimoSlotBuildResult
    {
        public int Voci { get; set; }
        public int Tradotte { get; set; }
        public int Cambiate { get; set; }
        public int Nuove { get; set; }
        public string MappaUtf8 { get; set; }
        public int TestiLen { get; set; }
    }
}
