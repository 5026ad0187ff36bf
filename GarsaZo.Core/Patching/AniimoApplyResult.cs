/*
 * Data holder for what an Aniimo apply step reports: four counters, the archives it names and the
 * file records it changed.
 */
namespace GarsaZo.Core.Patching
{
    public sealed class AniimoApplyResult
    {
        public int Voci { get; set; }
        public int Tradotte { get; set; }
        public int Cambiate { get; set; }
        public int Nuove { get; set; }
        public string[] Archivi { get; set; }
        public PatchFileRecord[] Modificati { get; set; }
    }
}
