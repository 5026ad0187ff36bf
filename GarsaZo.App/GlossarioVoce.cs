/*
 * Data holder with three settable string properties: italiano, inglese, categoria.
 */
namespace GarsaZo.App
{
    internal sealed class GlossarioVoce
    {
        public string italiano { get; set; }
        public string inglese { get; set; }
        public string categoria { get; set; }
    }
}
